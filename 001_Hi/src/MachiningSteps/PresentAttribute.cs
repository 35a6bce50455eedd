using Hi.Geom.UnitUtils;

namespace Hi.MachiningSteps;

/// <summary>
/// Marks a step property that is presented to the user: its name, unit and display format.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public class PresentAttribute : Attribute
{
    public PresentAttribute(string name = null, string displayName = null, PhysicsUnit unit = PhysicsUnit.None, string format = null)
    {
        Name = name;
        DisplayName = displayName ?? name;
        Unit = unit;
        Format = format;
    }

    /// <summary>Name of the presented value.</summary>
    public string Name { get; set; }
    /// <summary>Name shown to the user.</summary>
    public string DisplayName { get; set; }
    /// <summary>Unit of the value.</summary>
    public PhysicsUnit Unit { get; set; }
    /// <summary>Format string of the value.</summary>
    public string Format { get; set; }
    /// <summary>True when the value is a category id rather than a quantity.</summary>
    public bool IsCategorical { get; set; }
}
