// Stand-in for the display engine's part of a machining project (Hi.MachiningProcs.MachiningProject):
// the drawing of the controller's coordinate entries and the colour guide of the milling drawing.
using Hi.Coloring;
using Hi.Numerical;

namespace Hi.MachiningProcs
{
	public partial class MachiningProject
	{
		public CoordinateEntryDisplayee CoordinateEntryDisplayee { get; } = new();

		/// <summary>Null until a colour guide is set for the milling drawing.</summary>
		public MillingGuide MillingGuide { get; set; }
	}

	/// <summary>The colour guides the milling drawing is coloured by.</summary>
	public class MillingGuide
	{
		public DictionaryColorGuide DictionaryColorGuide { get; set; }
	}
}
