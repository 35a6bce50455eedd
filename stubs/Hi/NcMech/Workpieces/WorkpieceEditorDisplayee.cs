// Stand-in for the display engine's workpiece drawing in the workpiece editor
// (Hi.NcMech.Workpieces.WorkpieceEditorDisplayee): it keeps the equipment getter, the display config
// and the rendering modes; nothing is drawn.
using Hi.Disp;
using Hi.Machining;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Workpieces
{
	public class WorkpieceEditorDisplayee : IDisplayee
	{
		public Func<MachiningEquipment> MachiningEquipmentGetter { get; set; }
		public WorkpieceEditorDisplayeeConfig Config { get; set; } = new();
		public Solid.RenderingModeEnum RawGeomRenderingMode { get; set; }
		public Solid.RenderingModeEnum IdealGeomRenderingMode { get; set; }
		public Solid.RenderingModeEnum FixtureRenderingMode { get; set; }
		public bool ShowRuntimeGeom { get; set; }

		/// <summary>Drops the drawing built from the raw geometry.</summary>
		public void ClearRawGeomCache() { }

		/// <summary>Drops the drawing built from the ideal geometry.</summary>
		public void ClearIdealGeomCache() { }

		public void Display(Bind bind) { }
	}
}
