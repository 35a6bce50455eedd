using Hi.Geom;
using Hi.Numerical;

namespace Hi.MachiningSteps;

/// <summary>The spindle and machine readouts of a motion step that the milling-force training reads.</summary>
public partial class MachineMotionStep
{
    /// <summary>
    /// A motion of <paramref name="step_dur"/> at the given feed and spindle speed, with its tool
    /// transforms on the workpiece geometry coordinate (for a cycle, the per-cycle translation).
    /// </summary>
    public MachineMotionStep(TimeSpan step_dur, TimeSpan traverse_dur, double traverse_ds, double[] jointShifts_mm,
        double feed_mmds, double spl_rads, SpindleDirection spindleDirection, CoolantMode coolantMode, double coolantSpray,
        mat4d_t xyGFWBegin, mat4d_t xyGFWEnd, SeqPair<mat4d_t> transOrCycleTime)
    {
        EndTimecode = step_dur;
        Feedrate_mmdmin = MathUtil.Convert_mmds_To_mmdmin(feed_mmds);
        SpindleSpeed_rpm = MathUtil.Convert_radds_To_rpm(spl_rads);
        SpindleDirection = spindleDirection;
        SeqOnWorkpieceGeomCoordinate = transOrCycleTime;
        ProgramXyz = new vec3d_t(transOrCycleTime.pre[3, 0], transOrCycleTime.pre[3, 1], transOrCycleTime.pre[3, 2]);
    }

    public SpindleDirection SpindleDirection { get; set; } = SpindleDirection.CW;
    /// <summary>Machine-code readouts at the step (axis positions, radians for rotary axes), in the order of the session's machine codes.</summary>
    public double[] McValues { get; set; }
    /// <summary>Accelerometer axis readouts at the step, in the same order as <see cref="McValues"/>.</summary>
    public double[] AccelAxesValues { get; set; }

    public double SpindleSpeed_radds => MathUtil.Convert_rpm_To_radds(SpindleSpeed_rpm);
    /// <summary>Duration of one spindle revolution, seconds.</summary>
    public double CyclePeriod_s => 60 / SpindleSpeed_rpm;
    public TimeSpan CyclePeriod => TimeSpan.FromSeconds(CyclePeriod_s);
    /// <summary>The move of the step on the workpiece geometry coordinate; null when the positions are unknown.</summary>
    public vec3d_t? MoveOnWorkpieceGeomCoordinate_mm => ProgramXyz - PreProgramXyz;
}
