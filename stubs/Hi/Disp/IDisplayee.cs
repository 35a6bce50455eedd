// Stand-in for the display engine's drawable interface (Hi.Disp.IDisplayee).
namespace Hi.Disp
{
	public interface IDisplayee
	{
		void Display(Bind bind);
	}
}
