namespace Hi.MachiningProcs;

/// <summary>Texts of the problems a step colour tree reports (<see cref="StepColorTreeProblem.Code"/>).</summary>
public static class XmlProblemMessages
{
    public const string UnreadableSource = "The tree's XML could not be read; it is kept as it was.";
    public const string MissingKey = "The tree has no key.";
    /// <summary>
    /// The next id must be above every node id. For example, nodes 1, 4 and 7 need a next id of at
    /// least 8.
    /// </summary>
    public const string NextIdMissing = "The next id is missing or not a positive number.";
    public const string NextIdTooSmall = "The next id was not above every node id.";
    public const string IdExhausted = "The ids are used up.";
    public const string IdMissing = "The node has no id.";
    public const string IdOutOfDomain = "The node id is out of range.";
    public const string IdDuplicated = "The node id is used before.";
    public const string NoTerms = "The condition has no terms.";
    public const string MissingTermKey = "The term has no key.";
    public const string ThresholdMissing = "The term has no threshold.";
    public const string HueOutOfRange = "The hue is outside 0 to 360 degrees.";
    public const string GroupHasNoChildren = "The group has no children.";
    /// <summary>
    /// Siblings are checked in order. A node without a condition catches the rest, so it must close
    /// them, and a sibling after it is never reached.
    /// </summary>
    public const string NoSliceStarting = "No node without a condition closes these siblings.";
    public const string LaterSiblingOverrides = "A node without a condition comes before this one, which is never reached.";
}
