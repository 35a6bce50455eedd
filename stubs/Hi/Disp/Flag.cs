// Stand-in for the display engine's screen bars (Hi.Disp.Flag: the dimension bar and the colour
// scale bar): each keeps the height it takes on screen; nothing is drawn.
using Hi.Geom;

namespace Hi.Disp
{
	public static class Flag
	{
		public static class DimensionBar
		{
			public static double OffsetH => 24;

			public static void Display(Bind bind, string mmStr) { }
		}

		public static class ColorScaleBar
		{
			public static double OffsetH => 48;

			public static void Display(Bind bind, double floor, double ceiling, Func<double, Vec3d> getRGB, string mmStr, string suffix) { }
		}
	}
}
