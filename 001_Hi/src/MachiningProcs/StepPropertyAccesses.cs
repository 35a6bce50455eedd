using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>A step property whose value is the id of the colour-tree leaf a step falls into.</summary>
internal abstract class StepColorTreePropertyAccessBase(
    PresentAttribute presentAttribute, Func<MachiningStep, int?> readLeafId, StepColorTreeRegistration registration)
    : PropertyAccess<MachiningStep>(presentAttribute, step => readLeafId(step))
{
    public StepColorTreeRegistration GetRegistration() => registration;
}

/// <summary>A colour tree of the project's tree list.</summary>
internal sealed class ProjectStepColorTreePropertyAccess(
    PresentAttribute presentAttribute, Func<MachiningStep, int?> readLeafId, StepColorTreeRegistration registration)
    : StepColorTreePropertyAccessBase(presentAttribute, readLeafId, registration);

/// <summary>A colour tree registered during a session (by a script or the web API).</summary>
internal sealed class RegisteredStepColorTreePropertyAccess(
    PresentAttribute presentAttribute, Func<MachiningStep, int?> readLeafId, StepColorTreeRegistration registration)
    : StepColorTreePropertyAccessBase(presentAttribute, readLeafId, registration);

/// <summary>A step variable defined by the user: a compiled formula or a registered function.</summary>
internal sealed class UserStepPropertyAccess : PropertyAccess<MachiningStep>
{
    public UserStepPropertyAccess(PresentAttribute presentAttribute, Func<MachiningStep, double?> formula)
        : base(presentAttribute, formula)
    {
    }

    /// <summary>A function of any value: numbers are quantities, other values are not.</summary>
    public UserStepPropertyAccess(PresentAttribute presentAttribute, Func<MachiningStep, object> function)
        : base(presentAttribute,
            step => function(step) is { } value and not string and IConvertible ? Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) : null)
    {
    }
}

/// <summary>A user step variable compiled from its formula.</summary>
internal sealed record UserStepVariable(
    string Key, string Name, Hi.Geom.UnitUtils.PhysicsUnit Unit, string Format, Func<MachiningStep, double?> Function);
