namespace Hi.MachiningProcs;

/// <summary>
/// The dialect an NC program file is read in; <see cref="Auto"/> takes the controller brand of the
/// project's equipment.
/// </summary>
public enum NcKind
{
    Auto,
    Iso,
    Heidenhain,
}
