// Stand-in for the display engine's project displayee (Hi.MachiningProcs.MachiningProjectDisplayee):
// the project drawing of DynamicMachiningProjectDisplayee, with the anchor it is viewed from and the
// coordinate entry displayees the controller panels edit.
using System.Collections;
using Hi.Mech.Topo;
using Hi.Numerical;

namespace Hi.MachiningProcs
{
	public class MachiningProjectDisplayee(Func<MachiningProject?> machiningProjectHost)
		: DynamicMachiningProjectDisplayee(machiningProjectHost)
	{
		/// <summary>The anchor the project is viewed from: the machine's table buckle.</summary>
		public static Anchor GetAnchor(MachiningProject? machiningProject, BitArray renderingFlagBitArray)
			=> machiningProject?.MachiningEquipment?.GetMachiningChain().GetTableBuckle();

		public IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee
			=> MachiningProject?.CoordinateEntryDisplayee.IsoCoordinateEntryDisplayee;

		public HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee
			=> MachiningProject?.CoordinateEntryDisplayee.HeidenhainCoordinateEntryDisplayee;
	}
}
