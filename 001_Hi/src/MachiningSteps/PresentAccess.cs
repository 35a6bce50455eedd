namespace Hi.MachiningSteps;

/// <summary>
/// A presented value: its <see cref="PresentAttribute"/> and how to read it from an object.
/// </summary>
public class PresentAccess
{
    public PresentAccess(PresentAttribute present, Func<object, object> getValue)
    {
        Present = present;
        GetValue = getValue;
    }

    public PresentAttribute Present { get; }
    public Func<object, object> GetValue { get; }
}
