using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Physics;

/// <summary>A named material; its files carry the extension <see cref="XName"/>.</summary>
public class StructureMaterial : IStructureMaterial
{
    public static string XName => nameof(StructureMaterial);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps an earlier generator under this name.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new StructureMaterial(c, d));
    }

    public StructureMaterial() { }

    public StructureMaterial(XElement src, string baseDirectory)
    {
        Name = ModelXml.Str(src, nameof(Name), Name);
        Note = ModelXml.Str(src, nameof(Note), Note);
    }

    /// <summary>The element name of the concrete type.</summary>
    protected virtual string ElementName => XName;

    public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(ElementName,
            ModelXml.Text(nameof(Name), Name),
            ModelXml.Text(nameof(Note), Note));

    public string Name { get; set; }
    public string Note { get; set; }

    /// <summary>
    /// This returns null when the material has no name.
    /// </summary>
    public override string ToString() => Name;
}
