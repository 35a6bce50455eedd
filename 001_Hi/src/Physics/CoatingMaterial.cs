using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Physics;

/// <summary>A coating material with the layer thickness it is usually laid in.</summary>
public class CoatingMaterial : StructureMaterial
{
    public static new string XName => nameof(CoatingMaterial);

    /// <summary>
    /// This hides the base Reg, and StructureMaterial.Reg does not register this type.
    /// </summary>
    public static new void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new CoatingMaterial(c, d));
    }

    public CoatingMaterial() { }

    /// <summary>
    /// The base reads Name and Note before the thickness is read.
    /// </summary>
    public CoatingMaterial(XElement src, string baseDirectory) : base(src, baseDirectory)
    {
        PreferedThickness_um = ModelXml.Double(src, nameof(PreferedThickness_um), PreferedThickness_um);
    }

    /// <summary>
    /// The base MakeXmlSource then writes "CoatingMaterial", so the element reads back as this
    /// type.
    /// </summary>
    protected override string ElementName => XName;

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // The thickness is appended after Name and Note in the base element.
        var e = base.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
        e.Add(new XElement(nameof(PreferedThickness_um), PreferedThickness_um));
        return e;
    }

    /// <summary>Zero or less when the material names no thickness.</summary>
    public double PreferedThickness_um { get; set; }
}
