// Stand-in for the display engine's part of the fixture (Hi.NcMech.Fixtures.Fixture): the anchor
// of its geometry and its assembly; nothing is drawn.
using Hi.Disp;
using Hi.Mech;
using Hi.Mech.Topo;

namespace Hi.NcMech.Fixtures
{
	public partial class Fixture : IDisplayee
	{
		public Anchor GeomAnchor { get; } = new(nameof(GeomAnchor));

		public Asmb Asmb => new(GeomAnchor);

		public void Display(Bind bind) { }
	}
}
