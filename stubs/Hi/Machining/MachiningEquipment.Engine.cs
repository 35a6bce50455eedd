// Stand-in for the machining engine's part of the equipment (Hi.Machining.MachiningEquipment: its
// kinematic assembly, machining chain and machine positions): the assembly is the table buckle
// with the fixture, workpiece and mounted tool under it; no placement is computed, so the program
// zero sits at the machine origin.
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;

namespace Hi.Machining
{
	public partial class MachiningEquipment
	{
		MachiningChain machiningChain;

		public MachiningChain GetMachiningChain() => machiningChain ??= new MachiningChain();

		public Asmb GetAsmb() => new(GetMachiningChain().GetTableBuckle(),
			Fixture?.Asmb, Workpiece?.Asmb, MachiningTool?.GetAsmb());

		/// <summary>Every anchor of the assembly, each drawn as its frame.</summary>
		public List<IAnchoredDisplayee> GetAnchoredDisplayeeList() => [.. GetAsmb().GetDescendantAnchors(true)];

		/// <summary>Machine XYZ of the tool attacher when the tool tip is at the program zero.</summary>
		public Vec3d GetMcXyz_AttacherAtProgramZero() => new(0, 0, 0);
	}

	/// <summary>The machine's kinematic chain; here only its table buckle.</summary>
	public class MachiningChain
	{
		readonly Anchor tableBuckle = new("TableBuckle");

		public Anchor GetTableBuckle() => tableBuckle;
	}
}
