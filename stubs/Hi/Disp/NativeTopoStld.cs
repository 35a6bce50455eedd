// Stand-in for the display engine's mesh displayee (Hi.Disp.NativeTopoStld): it holds the mesh it
// is given; nothing is drawn.
using Hi.Geom;

namespace Hi.Disp
{
	public class NativeTopoStld : IDisplayee
	{
		public NativeTopoStld(Stl stl)
		{
			Stl = stl;
		}

		public Stl Stl { get; }

		public void Display(Bind bind) { }
	}
}
