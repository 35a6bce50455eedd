namespace Hi.MachiningSteps;

/// <summary>The service that hosts machining steps and keeps their step variables.</summary>
public interface IMachiningService
{
    /// <summary>Stores each write's value as the step variable of its step.</summary>
    void WriteStepVariables(IReadOnlyList<StepVariableWrite> writes);
}
