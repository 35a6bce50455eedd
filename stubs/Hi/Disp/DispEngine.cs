// Stand-in for the display engine (Hi.Disp.DispEngine): no renderer is served here, so the engine only
// holds what its callers set (the displayee and the sketch view) and the named view presets.
namespace Hi.Disp
{
	public class DispEngine
	{
		public IDisplayee? Displayee { get; set; }

		public SketchView SketchView { get; set; } = new SketchView();

		public void SetViewToIsometricView() => SketchView = SketchView.Isometric;

		public void SetViewToHomeView() => SketchView = SketchView.Home;

		/// <summary>Starts the engine for the process (native renderer start in the real engine).</summary>
		public static void Init() { }

		/// <summary>Ends the engine for the process.</summary>
		public static void FinishDisp() { }
	}
}
