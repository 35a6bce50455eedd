using Hi.CutterLocations.ClStrips;
using Hi.Geom;

namespace Hi.MachiningSteps
{
    /// <summary>The stored form of one cutter-location strip position.</summary>
    public readonly record struct ClStripPosRecord(int StepIndex, dvec3d_t ProgramCl)
    {
        public static ClStripPosRecord Of(ClStripPos pos) => new(pos.Index, pos.ProgramCl);
    }
}
