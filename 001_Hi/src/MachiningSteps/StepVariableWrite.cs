namespace Hi.MachiningSteps;

/// <summary>One value written to the step variable <see cref="Key"/> of step <see cref="StepIndex"/>.</summary>
public sealed record StepVariableWrite(int StepIndex, string Key, object Value);
