// Stand-in for the display engine's bounding interface (Hi.Disp.IExpandToBox3d): an item widens
// a box by its own extent.
using Hi.Geom;

namespace Hi.Disp
{
	public interface IExpandToBox3d
	{
		void ExpandToBox3d(Box3d dst);
	}
}
