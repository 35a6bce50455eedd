namespace Hi.MachiningProcs;

/// <summary>
/// Readable titles, keys and formats of the step colour tree messages.
/// </summary>
public partial class LocalProjectService
{
    private const string Res008 = "Step Color Tree Too Large";
    private const string Res009 = "StepColorTree";
    private const string Res010 = "Step Color Tree Reference Missing";
    private const string Res015 = "Step Color Tree Leaf Value";
    private const string Res016 = "Step Color Tree Without Thresholds";
    private const string Res017 = "Step Color Tree Category Count";
    private const string Res019 = "Step Color Tree Thresholds Order";
    private const string Res020 = "Step Color Tree Parts Missing";
    private const string Res021 = "Step Color Tree Parts Detail Missing";
    /// <summary>
    /// Stands in for a tree path that has no named node.
    /// </summary>
    private const string Res028 = "(root)";
    private const string Res031 = "StepColorTreeRead:";
    /// <summary>
    /// Placeholders: {0} the tree key, {1} the step, {2} the reason the read failed.
    /// </summary>
    private const string Res032 = "Step color tree '{0}' could not be read at step {1}: {2}";
    private const string Res039 = "Step Color Tree Reference Hidden";
    private const string Res040 = "Step Color Tree Nested";
    private const string Res050 = "StepColorTreeBuiltIn:";
    private const string Res051 = "Step Color Tree Built In";
    /// <summary>
    /// Goes with the title just above; {0} is the key whose registration was skipped.
    /// </summary>
    private const string Res052 = "'{0}' is a built-in step color tree; the registration was skipped.";
    private const string Res053 = "StepColorTreeReserved:";
    private const string Res054 = "Step Color Tree Key Reserved";
    private const string Res055 = "'{0}' is a reserved step property key; the registration was skipped.";
    private const string Res056 = "StepColorTreeRefused:";
    private const string Res057 = "Step Color Tree Refused";
    /// <summary>
    /// {0} is the key and {1} the reason it was refused. In the next message, {1} lists the
    /// problems that were kept.
    /// </summary>
    private const string Res058 = "Step color tree '{0}' was not registered: {1}";
    private const string Res059 = "StepColorTreeProblems:";
    private const string Res060 = "Step Color Tree Problems";
    private const string Res061 = "Step color tree '{0}' was registered with problems: {1}";
    private const string Res110 = "Step Color Tree Read Failed";
    private const string Res130 = "Project Step Color Tree Built In";
    private const string Res131 = "Project Step Color Tree Refused";
    private const string Res132 = "Project Step Color Tree Duplicated";
    private const string Res133 = "Project Step Color Tree Unreadable";
    private const string Res134 = "Project Step Color Tree Load Problems";
    private const string Res135 = "Project Step Color Tree Repaired";
}
