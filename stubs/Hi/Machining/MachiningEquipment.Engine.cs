// Stand-in for the machining engine's part of the equipment (Hi.Machining.MachiningEquipment):
// its kinematic assembly and the machine position of the program zero. The stand-in has no machine
// chain, so the assembly has one frame and the program zero sits at the machine origin.
using Hi.Geom;
using Hi.Mech;

namespace Hi.Machining;

public partial class MachiningEquipment
{
    private Asmb asmb;

    public Asmb GetAsmb() => asmb ??= new Asmb();

    /// <summary>Machine XYZ of the tool attacher when the tool tip is at the program zero.</summary>
    public Vec3d GetMcXyz_AttacherAtProgramZero() => new(0, 0, 0);
}
