using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;

namespace Hi.Mech.Topo;

/// <summary>A pure shift by <see cref="Trans"/>.</summary>
public class StaticTranslation : ITransformer
{
    public static string XName => nameof(StaticTranslation);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps a generator already registered under this name, so repeated Reg calls
        // change nothing.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new StaticTranslation(c, d));
    }

    public StaticTranslation() { }

    /// <summary>
    /// The zero vector is the fallback when the Trans element is missing.
    /// </summary>
    public StaticTranslation(XElement src, string baseDirectory)
    {
        Trans = ModelXml.Vec(src, nameof(Trans), Trans);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Vec(nameof(Trans), Trans));

    public Vec3d Trans { get; set; } = new(0, 0, 0);
}
