using Hi.Machining;

namespace Hi.MillingForces.Training;

/// <summary>
/// The step context of one sample bucket: its time on the shot line, the spindle cycle, the
/// flute number, the tangential direction of the move and the tool.
/// </summary>
public sealed class SampleContext
{
    public int SampleBucketIndex { get; init; }
    /// <summary>Time of the bucket's first shot.</summary>
    public TimeSpan TimeSpan { get; init; }
    /// <summary>Duration of one spindle revolution.</summary>
    public TimeSpan CyclePeriod { get; init; }
    public int FluteNum { get; init; }
    /// <summary>Direction of the move in the XY plane, radians; NaN when the move has no XY length.</summary>
    internal double _tangentialAngle_rad = double.NaN;
    public IMachiningTool MachiningTool { get; init; }
}
