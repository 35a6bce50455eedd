using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.FluteContours;

/// <summary>The arrangement of a cutter's flutes.</summary>
public interface IFluting : IGetFluteNum, IMakeXmlSource
{
}
