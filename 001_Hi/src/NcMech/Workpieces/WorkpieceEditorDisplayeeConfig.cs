using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.NcMech.Workpieces;

/// <summary>What the workpiece editor's view shows; kept in the user's settings.</summary>
public class WorkpieceEditorDisplayeeConfig : IMakeXmlSource
{
    /// <summary>
    /// The element name in the XML, and the key this type is registered under.
    /// </summary>
    public static string XName => nameof(WorkpieceEditorDisplayeeConfig);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd leaves an earlier generator under this name in place, so calling Reg again is
        // harmless.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new WorkpieceEditorDisplayeeConfig(c, d));
    }

    public WorkpieceEditorDisplayeeConfig() { }

    /// <summary>Takes the config's own element, or an element that wraps it.</summary>
    public WorkpieceEditorDisplayeeConfig(XElement src, string baseDirectory = null)
    {
        // If src is not named so and wraps no such element, the flags are read from src itself.
        if (src.Name != XName && src.Element(XName) is { } inner)
            src = inner;
        // Each current value is passed as the fallback, so the defaults hold when a flag is
        // missing: ShowGeomAnchor off, the other two on.
        ShowGeomAnchor = ModelXml.Bool(src, nameof(ShowGeomAnchor), ShowGeomAnchor);
        ShowProgramZeroAnchor = ModelXml.Bool(src, nameof(ShowProgramZeroAnchor), ShowProgramZeroAnchor);
        ShowFixtureBuckle = ModelXml.Bool(src, nameof(ShowFixtureBuckle), ShowFixtureBuckle);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(ShowGeomAnchor), ShowGeomAnchor),
            new XElement(nameof(ShowProgramZeroAnchor), ShowProgramZeroAnchor),
            new XElement(nameof(ShowFixtureBuckle), ShowFixtureBuckle));

    public bool ShowGeomAnchor { get; set; }
    public bool ShowProgramZeroAnchor { get; set; } = true;
    public bool ShowFixtureBuckle { get; set; } = true;
}
