using Hi.Common.XmlUtils;

namespace Hi.Milling.FluteContours;

/// <summary>The course of a cutting edge along the cutter's side.</summary>
public interface ISideContour : IMakeXmlSource
{
}
