using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Fixtures;

/// <summary>What the fixture editor's view shows; kept in the user's settings.</summary>
public class FixtureEditorDisplayeeConfig : IMakeXmlSource
{
    public static string XName => nameof(FixtureEditorDisplayeeConfig);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FixtureEditorDisplayeeConfig(c, d));
    }

    public FixtureEditorDisplayeeConfig() { }

    /// <summary>Takes the config's own element, or an element that wraps it.</summary>
    public FixtureEditorDisplayeeConfig(XElement src, string baseDirectory = null)
    {
        // If neither the name matches nor a wrapped child is found, the values are read from src
        // itself.
        if (src.Name != XName && src.Element(XName) is { } inner)
            src = inner;
        // Each read falls back to the property's current value, so absent elements keep the
        // defaults: false, true, true, and Solid for the rendering mode.
        ShowGeomAnchor = ModelXml.Bool(src, nameof(ShowGeomAnchor), ShowGeomAnchor);
        ShowWorkpieceBuckle = ModelXml.Bool(src, nameof(ShowWorkpieceBuckle), ShowWorkpieceBuckle);
        ShowTableBuckle = ModelXml.Bool(src, nameof(ShowTableBuckle), ShowTableBuckle);
        RenderingMode = ModelXml.Enum(src, nameof(RenderingMode), RenderingMode);
    }

    /// <summary>
    /// Writes the same element names the constructor reads, so a saved config reads back unchanged.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(ShowGeomAnchor), ShowGeomAnchor),
            new XElement(nameof(ShowWorkpieceBuckle), ShowWorkpieceBuckle),
            new XElement(nameof(ShowTableBuckle), ShowTableBuckle),
            new XElement(nameof(RenderingMode), RenderingMode));

    public bool ShowGeomAnchor { get; set; }
    public bool ShowWorkpieceBuckle { get; set; } = true;
    public bool ShowTableBuckle { get; set; } = true;
    public Solid.RenderingModeEnum RenderingMode { get; set; }
}
