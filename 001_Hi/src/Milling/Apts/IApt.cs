using Hi.Common.XmlUtils;

namespace Hi.Milling.Apts;

/// <summary>A cutter outline given by APT parameters.</summary>
public interface IApt : IMakeXmlSource
{
}
