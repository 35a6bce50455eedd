// Stand-in for the display engine's rendering flags of a machining project (what the project
// displayees draw); the app and DynamicMachiningProjectDisplayee index a BitArray with them.
namespace Hi.MachiningProcs
{
	public enum RenderingFlag
	{
		DimensionBarMm,
		SelectedDictionaryColorBar,
		ClStrip,
		Sim,
		Workpiece,
		InvisibleWireframeAnchoredDisplayeeExceptNcBridgeAndCorrespondingSim,
		MachiningTool,
		Fixture,
		CoordinateEntry,
	}
}
