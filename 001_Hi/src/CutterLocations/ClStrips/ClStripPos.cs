using Hi.Cbtr;
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.CutterLocations.ClStrips
{
    /// <summary>
    /// One position of the cutter-location strip: its step index, its cutter location on the program
    /// coordinate (NaN when none was recorded), and the state the step left: its
    /// <see cref="MachiningSteps.MachiningStep"/> once the step ran.
    /// </summary>
    public class ClStripPos : CbtrPickable
    {
        public ClStripPos() { }

        public ClStripPos(int index, object state, dvec3d_t? programCl)
        {
            Index = index;
            State = state;
            ProgramCl = programCl ?? new dvec3d_t(vec3d_t.NaN, vec3d_t.NaN);
        }

        public int Index { get; set; }

        public int StepIndex => Index;

        public dvec3d_t ProgramCl { get; set; }

        public object State { get; set; }

        public MachiningStep MachiningStep => State as MachiningStep;
    }
}
