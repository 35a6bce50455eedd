// Stand-in for the display engine's drawing of the controller's coordinate entries
// (Hi.Numerical.CoordinateEntryDisplayee): it holds the ISO and Heidenhain entry displayees, and
// its flags tell which Heidenhain entries are shown; nothing is drawn.
using System.Collections;
using Hi.Disp;

namespace Hi.Numerical
{
	public class CoordinateEntryDisplayee : IDisplayee
	{
		public IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee { get; } = new();

		public HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee { get; } = new();

		/// <summary>Datum preset shown, datum shift shown.</summary>
		public BitArray RenderingFlags => new(new[]
		{
			HeidenhainCoordinateEntryDisplayee.ShowHeidenhainDatumPreset,
			HeidenhainCoordinateEntryDisplayee.ShowHeidenhainDatumShift,
		});

		public void Display(Bind bind) { }
	}
}
