// Stand-in for the display engine's drawing context (Hi.Disp.Bind): it keeps the model matrix stack
// that displayees push and pop; nothing is drawn.
namespace Hi.Disp
{
	public class Bind
	{
		public MatStack ModelMatStack { get; } = new MatStack();

		/// <summary>Enters pixel-covering mode; pushes one model matrix, as the engine does.</summary>
		public void PushCoveringPixelMode() => ModelMatStack.Push();
	}

	/// <summary>Stand-in for the display engine's matrix stack: counts pushes and pops only.</summary>
	public class MatStack
	{
		public int Depth { get; private set; }

		public void Push() => Depth++;

		public void Pop() => Depth--;

		public void Trans(double x, double y, double z) { }
	}
}
