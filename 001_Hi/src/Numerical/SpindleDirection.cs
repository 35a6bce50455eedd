namespace Hi.Numerical;

/// <summary>
/// Turning direction of the spindle. CW (M3) is the right-hand turn seen from the spindle looking
/// at the workpiece; seen from the tool tip the same turn is counterclockwise.
/// </summary>
public enum SpindleDirection
{
    Stop,
    CW,
    CCW,
    Right = CW,
    Counterclockwise = CW,
}
