// Stand-in for the display engine's fixture drawing in the fixture editor
// (Hi.NcMech.Fixtures.FixtureEditorDisplayee): its options read and write the editor's display
// config; nothing is drawn.
using Hi.Disp;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures
{
	public class FixtureEditorDisplayee : IDisplayee
	{
		public Func<Fixture> FixtureGetter { get; set; }
		public FixtureEditorDisplayeeConfig Config { get; set; } = new();

		public bool ShowGeomAnchor { get => Config.ShowGeomAnchor; set => Config.ShowGeomAnchor = value; }
		public bool ShowWorkpieceBuckle { get => Config.ShowWorkpieceBuckle; set => Config.ShowWorkpieceBuckle = value; }
		public bool ShowTableBuckle { get => Config.ShowTableBuckle; set => Config.ShowTableBuckle = value; }
		public Solid.RenderingModeEnum RenderingMode { get => Config.RenderingMode; set => Config.RenderingMode = value; }

		public void Display(Bind bind) { }
	}
}
