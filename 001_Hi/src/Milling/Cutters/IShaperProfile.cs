using Hi.Common.XmlUtils;

namespace Hi.Milling.Cutters;

/// <summary>The outline of revolution that a milling cutter sweeps.</summary>
public interface IShaperProfile : IMakeXmlSource
{
}
