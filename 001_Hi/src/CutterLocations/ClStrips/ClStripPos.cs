using Hi.Geom;

namespace Hi.CutterLocations.ClStrips
{
    /// <summary>One position of the cutter-location strip: its step index and its cutter location on the program coordinate.</summary>
    public class ClStripPos
    {
        public int Index { get; set; }
        public dvec3d_t ProgramCl { get; set; }
    }
}
