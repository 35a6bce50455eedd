// Stand-in for Hi.Wpf.Disp.RenderingCanvas (the WPF surface the display engine draws on): an empty
// dark surface that owns one DispEngine; no drawing happens.
using System.Windows.Controls;
using System.Windows.Media;
using Hi.Disp;

namespace Hi.Wpf.Disp
{
	public class RenderingCanvas : Border
	{
		public DispEngine DispEngine { get; } = new DispEngine();

		public RenderingCanvas()
		{
			Background = Brushes.DimGray;
		}
	}
}
