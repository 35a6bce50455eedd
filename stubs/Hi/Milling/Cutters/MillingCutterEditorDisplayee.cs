// Stand-in for the display engine's cutter drawing in the tool editor
// (Hi.Milling.Cutters.MillingCutterEditorDisplayee): it keeps the chosen shape mode; nothing is drawn.
namespace Hi.Milling.Cutters
{
	public class MillingCutterEditorDisplayee
	{
		public enum ShapeModeEnum
		{
			SolidBounding,
			DetailPhysics,
		}

		public ShapeModeEnum ShapeMode { get; set; } = ShapeModeEnum.SolidBounding;
	}
}
