namespace Hi.MachiningProcs;

/// <summary>XML names of the step colour tree, and the pieces of the node paths in its problems.</summary>
public static class AttributeNames
{
    /// <summary>
    /// This one is the type name, so renaming the StepColorTree type changes the XML name and
    /// breaks saved files.
    /// </summary>
    public const string StepColorTree = nameof(Hi.MachiningProcs.StepColorTree);
    public const string StepColorGroup = Hi.MachiningProcs.StepColorGroup.XName;
    public const string StepColorLeaf = Hi.MachiningProcs.StepColorLeaf.XName;
    public const string StepColorCondition = Hi.MachiningProcs.StepColorCondition.XName;
    public const string StepColorTerm = Hi.MachiningProcs.StepColorTerm.XName;

    public const string StepColorKey = "Key";
    public const string StepColorMemo = "Memo";
    public const string StepColorNextId = "NextId";
    public const string StepColorId = "Id";
    public const string StepColorShortName = "ShortName";
    public const string StepColorHueDeg = "HueDeg";
    public const string StepColorValueFrom = "ValueFrom";
    public const string StepColorJoin = "Join";
    public const string StepColorOp = "Op";
    public const string StepColorThreshold = "Threshold";

    // Node paths, such as "Nodes[2].Children[0].When.Terms[1]".
    public const string StepColorTreePath = "Nodes";
    public const string StepColorGroupPath = ".Children";
    public const string StepColorConditionPath = ".When";
    /// <summary>
    /// Carries its own opening bracket, so Terms[1] is this text, then 1, then
    /// StepColorPathIndexClose, with no StepColorPathIndexOpen.
    /// </summary>
    public const string StepColorTermPath = ".When.Terms[";
    public const string StepColorPathIndexOpen = "[";
    public const string StepColorPathIndexClose = "]";
}
