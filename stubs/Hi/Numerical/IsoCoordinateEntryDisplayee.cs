// Stand-in for the display engine's drawing of an ISO coordinate system entry
// (Hi.Numerical.IsoCoordinateEntryDisplayee): it keeps which entry is shown; nothing is drawn.
namespace Hi.Numerical
{
	public class IsoCoordinateEntryDisplayee
	{
		public int IsoCoordinateId { get; set; }
	}
}
