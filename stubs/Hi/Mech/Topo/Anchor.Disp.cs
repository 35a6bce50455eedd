// Stand-in for the display engine's part of an anchor (Hi.Mech.Topo.Anchor): an anchor is drawn
// as its frame at itself; nothing is drawn.
using Hi.Disp;

namespace Hi.Mech.Topo
{
	public partial class Anchor : IAnchoredDisplayee
	{
		public Anchor GetAnchor() => this;

		public void Display(Bind bind) { }
	}
}
