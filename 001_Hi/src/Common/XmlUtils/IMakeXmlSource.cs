using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

/// <summary>An object that writes itself as an XML element.</summary>
public interface IMakeXmlSource
{
    /// <summary>
    /// Makes the element; <paramref name="baseDirectory"/> and <paramref name="relFile"/> name the
    /// file the element goes to, so that files it refers to can be written relative to it.
    /// </summary>
    XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);
}
