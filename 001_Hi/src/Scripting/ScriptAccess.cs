namespace Hi.Scripting;

/// <summary>How much of the runtime a script may reach.</summary>
public enum ScriptAccess
{
    /// <summary>Scripts do not run.</summary>
    Off,
    /// <summary>Scripts run after <see cref="NormalScriptCheck"/> has found nothing unsafe.</summary>
    Normal,
    /// <summary>Scripts run unchecked.</summary>
    Full,
}
