// Stand-in for the display engine's holder drawing in the tool editor
// (Hi.Milling.Holders.HolderEditorDisplayee): it keeps the display options; nothing is drawn.
using Hi.NcMech.Solids;

namespace Hi.Milling.Holders
{
	public class HolderEditorDisplayee
	{
		public bool ShowGeomAnchor { get; set; }
		public bool ShowSpindleBuckle { get; set; }
		public bool ShowCutterBuckle { get; set; }
		public Solid.RenderingModeEnum RenderingMode { get; set; }
	}
}
