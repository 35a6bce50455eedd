namespace Hi.Scripting;

/// <summary>One thing a script uses that its access does not allow, and where (1-based).</summary>
public sealed record ScriptRejection(string Subject, int Line, int Column);

/// <summary>The outcome of checking a script.</summary>
public sealed record ScriptCheckResult(IReadOnlyList<ScriptRejection> Rejections)
{
    public bool IsAllowed => Rejections.Count == 0;
}
