// Stand-in for the display engine's tool drawing in the tool editor
// (Hi.Milling.MillingTools.MillingToolEditorDisplayee): it keeps the tool getter and the display
// options of the cutter and holder parts; nothing is drawn.
using Hi.Disp;
using Hi.Milling.Cutters;
using Hi.Milling.Holders;

namespace Hi.Milling.MillingTools
{
	public class MillingToolEditorDisplayee : IDisplayee
	{
		public Func<MillingTool> MillingToolGetter { get; set; }
		public bool ShowCutter { get; set; } = true;
		public bool ShowHolder { get; set; } = true;
		public MillingCutterEditorDisplayee MillingCutterEditorDisplayee { get; } = new();
		public HolderEditorDisplayee HolderEditorDisplayee { get; } = new();

		/// <summary>Drops the drawing built from the tool, so the next frame rebuilds it.</summary>
		public void ClearCache() { }

		public void Display(Bind bind) { }
	}
}
