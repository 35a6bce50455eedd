using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Machining;

/// <summary>The spindle's capability sheet of a machine, by name.</summary>
public class SpindleCapability : INameNote, IMakeXmlSource
{
    public static string XName => nameof(SpindleCapability);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // Lets the factory build a capability, nested or from a file, by its element name.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new SpindleCapability(c, d));
    }

    public SpindleCapability() { }

    public SpindleCapability(XElement src, string baseDirectory)
    {
        // Missing elements leave Name and Note null. Null values are not written, so they stay
        // null after a round trip.
        Name = ModelXml.Str(src, nameof(Name), Name);
        Note = ModelXml.Str(src, nameof(Note), Note);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Text(nameof(Name), Name),
            ModelXml.Text(nameof(Note), Note));

    public string Name { get; set; }
    public string Note { get; set; }
}
