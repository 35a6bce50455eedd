using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;

namespace Hi.NcMech.Holders;

/// <summary>A holder of any shape, given by its mesh source.</summary>
public class FreeformHolder : IHolder
{
    public static string XName => nameof(FreeformHolder);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // Registered so that a Geom child of either kind can be read.
        StlFile.Reg(factory);
        Box3d.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FreeformHolder(c, d));
    }

    public FreeformHolder() { }

    public FreeformHolder(XElement src, string baseDirectory)
    {
        // An absent Geom child leaves Geom null.
        Geom = ModelXml.Child<IGetStl>(src, nameof(Geom), baseDirectory, null);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Child(nameof(Geom), Geom, baseDirectory, relFile, exhibitionOnly));

    public IGetStl Geom { get; set; }
}
