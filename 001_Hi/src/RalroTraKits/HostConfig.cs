using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.RalroTraKits;

/// <summary>The machine's settings for the single-user app: the port of the local database server.</summary>
public class HostConfig : IMakeXmlSource
{
    public static string XName => "Host";

    public static void Reg(XFactory factory = null)
        => (factory ?? XFactory.Default).Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new HostConfig(src));

    public HostConfig()
    {
    }

    /// <summary>A missing element keeps the default.</summary>
    public HostConfig(XElement src)
    {
        if (src?.Element(nameof(MongoPort))?.Value is string port)
            MongoPort = XmlConvert.ToInt32(port);
    }

    public int MongoPort { get; set; } = 27017;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(MongoPort), MongoPort));
}
