// Stand-in for the machine kinematics and display engine's part of the equipment
// (Hi.Machining.MachiningEquipment: its assembly, machining chain and machine positions): the
// assembly is the table buckle with the fixture, workpiece and mounted tool under it; no
// placement is computed, so the program zero stands at the machine origin.
using Hi.Geom;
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

		/// <summary>Machine coordinates of the spindle's attacher at the program zero; null without a workpiece.</summary>
		public Vec3d GetMcXyz_AttacherAtProgramZero() => Workpiece == null ? null : new Vec3d(0, 0, 0);
	}

	/// <summary>The machine's kinematic chain; here only its table buckle.</summary>
	public class MachiningChain
	{
		readonly Anchor tableBuckle = new("TableBuckle");

		public Anchor GetTableBuckle() => tableBuckle;
	}
}
