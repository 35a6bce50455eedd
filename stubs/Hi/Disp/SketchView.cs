// Stand-in for the display engine's view state (Hi.Disp.SketchView): a named preset only.
namespace Hi.Disp
{
	public class SketchView
	{
		public string Name { get; init; } = "Home";

		public static SketchView Home => new() { Name = "Home" };

		public static SketchView Isometric => new() { Name = "Isometric" };
	}
}
