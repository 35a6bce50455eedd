using Hi.Common.XmlUtils;

namespace Hi.Milling.Cutters;

/// <summary>The profile of the cutter's solid core (the beam inside the flutes).</summary>
public interface IInnerBeamProfile : IMakeXmlSource
{
}
