namespace Hi.Scripting;

/// <summary>The access granted to each kind of script.</summary>
public sealed class ScriptingPolicy
{
    /// <summary>The policy in force.</summary>
    public static ScriptingPolicy Current { get; set; } = new();

    /// <summary>Access of step-variable formulas.</summary>
    public ScriptAccess StepFormula { get; init; } = ScriptAccess.Normal;

    /// <summary>Access of mission scripts.</summary>
    public ScriptAccess Mission { get; init; } = ScriptAccess.Normal;
}
