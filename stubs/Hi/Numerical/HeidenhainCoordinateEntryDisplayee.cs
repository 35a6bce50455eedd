// Stand-in for the display engine's drawing of the Heidenhain datum preset and shift
// (Hi.Numerical.HeidenhainCoordinateEntryDisplayee): it keeps what is shown; nothing is drawn.
using Hi.Numerical.NcArgs;

namespace Hi.Numerical
{
	public class HeidenhainCoordinateEntryDisplayee
	{
		public bool ShowHeidenhainDatumPreset { get; set; }
		public bool ShowHeidenhainDatumShift { get; set; }
		/// <summary>The datum preset shown (cycle 247, Q339).</summary>
		public int HeidenhainCycleDef247Q339 { get; set; }
		public HeidenhainCycleDef7Arg HeidenhainCycleDef7Arg { get; set; }
	}
}
