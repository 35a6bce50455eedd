using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;

namespace Hi.NcMech.Holders;

/// <summary>A holder shaped as a solid of revolution.</summary>
public class CylindroidHolder : IHolder
{
    public static string XName => nameof(CylindroidHolder);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // Cylindroid must be registered so that its child element can be read.
        Cylindroid.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new CylindroidHolder(c, d));
    }

    public CylindroidHolder() { }

    public CylindroidHolder(XElement src, string baseDirectory)
    {
        // Property initializers run before this body, so an absent element leaves a fresh
        // Cylindroid rather than null.
        Cylindroid = ModelXml.Child(src, nameof(Cylindroid), baseDirectory, Cylindroid);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Child(nameof(Cylindroid), Cylindroid, baseDirectory, relFile, exhibitionOnly));

    public Cylindroid Cylindroid { get; set; } = new();
}
