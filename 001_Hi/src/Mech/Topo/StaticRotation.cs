using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;

namespace Hi.Mech.Topo;

/// <summary>A turn by <see cref="Angle_deg"/> about <see cref="Axis"/> through <see cref="Pivot"/>.</summary>
public class StaticRotation : ITransformer
{
    public static string XName => nameof(StaticRotation);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps a generator already registered under this name, so a second Reg call
        // changes nothing.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new StaticRotation(c, d));
    }

    public StaticRotation() { }

    /// <summary>
    /// The current values are passed as fallbacks, so missing elements leave a turn of zero degrees
    /// about +Z through the origin.
    /// </summary>
    public StaticRotation(XElement src, string baseDirectory)
    {
        Axis = ModelXml.Vec(src, nameof(Axis), Axis);
        Angle_deg = ModelXml.Double(src, nameof(Angle_deg), Angle_deg);
        Pivot = ModelXml.Vec(src, nameof(Pivot), Pivot);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Vec(nameof(Axis), Axis),
            new XElement(nameof(Angle_deg), Angle_deg),
            ModelXml.Vec(nameof(Pivot), Pivot));

    public Vec3d Axis { get; set; } = new(0, 0, 1);
    public double Angle_deg { get; set; }
    public Vec3d Pivot { get; set; } = new(0, 0, 0);
}
