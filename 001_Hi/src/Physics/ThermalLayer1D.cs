using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Physics;

/// <summary>One layer (for example a coating) of a given thickness and material.</summary>
public class ThermalLayer1D : IMakeXmlSource
{
    public static string XName => nameof(ThermalLayer1D);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, so calling Reg twice
        // changes nothing.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ThermalLayer1D(c, d));
    }

    public ThermalLayer1D() { }

    public ThermalLayer1D(XElement src, string baseDirectory)
    {
        // The current value, 0 after the default constructor, is passed as the third argument, the
        // fallback for the read.
        Length_um = ModelXml.Double(src, nameof(Length_um), Length_um);
        Material = ModelXml.Child<IStructureMaterial>(src, nameof(Material), baseDirectory, null);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(Length_um), Length_um),
            ModelXml.Child(nameof(Material), Material, baseDirectory, relFile, exhibitionOnly));

    public double Length_um { get; set; }
    public IStructureMaterial Material { get; set; }
}
