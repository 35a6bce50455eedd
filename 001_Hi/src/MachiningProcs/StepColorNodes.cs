using System.Collections.Generic;
using System.Linq;

namespace Hi.MachiningProcs;

/// <summary>One atomic condition comparing the field <see cref="Key"/> with <see cref="Threshold"/> by <see cref="Op"/>.</summary>
public sealed record StepColorTerm(string Key, StepColorOp Op, double Threshold = double.NaN)
{
    // XML element name this record serializes into.
    public const string XName = "Term";

    /// <summary>Creates a HasValue term on the key.</summary>
    public static StepColorTerm HasValue(string key) => new(key, StepColorOp.HasValue);

    /// <summary>Creates a NoValue term on the key.</summary>
    public static StepColorTerm NoValue(string key) => new(key, StepColorOp.NoValue);

    /// <summary>Whether the operator needs a numeric Threshold.</summary>
    public static bool NeedsThreshold(StepColorOp op) => op is not (StepColorOp.HasValue or StepColorOp.NoValue);

    /// <summary>
    /// Instance shorthand for the static check; true for every operator except HasValue and
    /// NoValue, whose terms leave Threshold at NaN.
    /// </summary>
    public bool NeedsThreshold() => NeedsThreshold(Op);
}

/// <summary>A When condition: a join of atomic terms.</summary>
public sealed class StepColorCondition
{
    // XML element name this class serializes into.
    public const string XName = "When";

    /// <summary>Join operator of the terms (default All).</summary>
    public StepColorJoin Join { get; set; }

    /// <summary>The atomic terms joined by Join.</summary>
    public List<StepColorTerm> Terms { get; set; } = [];

    /// <summary>Condition whose terms are joined by All.</summary>
    public static StepColorCondition All(params StepColorTerm[] terms) =>
        new() { Join = StepColorJoin.All, Terms = (terms ?? []).ToList() };

    /// <summary>Condition whose terms are joined by Any.</summary>
    public static StepColorCondition Any(params StepColorTerm[] terms) =>
        new() { Join = StepColorJoin.Any, Terms = (terms ?? []).ToList() };

    /// <summary>Copies the condition, duplicating the terms list.</summary>
    public StepColorCondition Clone() => new()
    {
        Join = Join,
        Terms = Terms?.ToList() ?? [],
    };
}

/// <summary>Abstract base of the coloring tree nodes.</summary>
public abstract class StepColorNode
{
    /// <summary>Exclusive upper bound of node ids.</summary>
    public const int IdLimit = 1 << 20;

    /// <summary>Node id.</summary>
    public int Id { get; set; }

    /// <summary>Optional user name.</summary>
    public string Name { get; set; }

    /// <summary>When condition (null means OTHERWISE).</summary>
    public StepColorCondition When { get; set; }

    /// <summary>True when the node is an OTHERWISE node, i.e. When is null.</summary>
    public bool IsOtherwise
    {
        // OTHERWISE is encoded only by a null When; an empty condition object still counts as a
        // real condition, not OTHERWISE.
        get { return When == null; }
    }

    /// <summary>Clones the node.</summary>
    public abstract StepColorNode Clone();

    /// <summary>Copies the base fields into the clone; the When condition is cloned.</summary>
    private protected void CopyBaseTo(StepColorNode clone)
    {
        clone.Id = Id;
        clone.Name = Name;
        // The condition is cloned so editing the copy's terms never alters the source node; terms
        // are records and are shared as they are.
        clone.When = When?.Clone();
    }
}

/// <summary>Sibling group: an ordered child container with no color of its own.</summary>
public sealed class StepColorGroup : StepColorNode
{
    // XML element name this class serializes into.
    public const string XName = "Group";

    /// <summary>Ordered children.</summary>
    public List<StepColorNode> Children { get; set; } = [];

    public override StepColorNode Clone()
    {
        // Children is rebuilt from the source rather than copied by reference, so adding or
        // removing children on the clone leaves the original tree untouched.
        var clone = new StepColorGroup();
        CopyBaseTo(clone);
        // A null Children list clones to an empty list rather than failing.
        foreach (var child in Children ?? [])
        {
            // Null entries are kept as nulls so child positions and order match the source
            // exactly.
            clone.Children.Add(child != null ? child.Clone() : null!);
        }

        return clone;
    }
}

/// <summary>Leaf node of the coloring tree.</summary>
public sealed class StepColorLeaf : StepColorNode
{
    // XML element name this class serializes into.
    public const string XName = "Leaf";

    /// <summary>Short name.</summary>
    public string ShortName { get; set; }

    /// <summary>Optional hue in degrees.</summary>
    public double? Hue_deg
    {
        get;
        set;
    }

    /// <summary>Optional key of the value field.</summary>
    public string ValueKey
    {
        get;
        set;
    }

    public override StepColorNode Clone()
    {
        // Leaf fields are all immutable values or strings, so a plain copy gives an independent
        // leaf.
        var clone = new StepColorLeaf
        {
            ShortName = ShortName,
            Hue_deg = Hue_deg,
            ValueKey = ValueKey,
        };
        // Id is copied as is, so a clone carries the same id as its source; callers needing
        // distinct ids must reassign them.
        CopyBaseTo(clone);
        return clone;
    }
}
