using Hi.Common.XmlUtils;

namespace Hi.NcMech.Holders;

/// <summary>The holder a cutter is clamped in.</summary>
public interface IHolder : IMakeXmlSource
{
}
