using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Machining;

/// <summary>
/// Reading and writing helpers shared by the project data types. Every child element is optional:
/// a missing element keeps the caller's default.
/// </summary>
internal static class ModelXml
{
    public static double Double(XElement src, string name, double def)
        => src.Element(name) is { } e ? XmlConvert.ToDouble(e.Value) : def;

    public static int Int(XElement src, string name, int def)
        => src.Element(name) is { } e ? XmlConvert.ToInt32(e.Value) : def;

    public static bool Bool(XElement src, string name, bool def)
        => src.Element(name) is { } e ? XmlConvert.ToBoolean(e.Value) : def;

    public static string Str(XElement src, string name, string def)
        => src.Element(name) is { } e ? e.Value : def;

    /// <summary>A text element; a null text writes nothing, so it reads back as null.</summary>
    public static XElement Text(string name, string value)
        => value == null ? null : new XElement(name, value);

    public static T Enum<T>(XElement src, string name, T def) where T : struct, System.Enum
        => src.Element(name) is { } e && System.Enum.TryParse(e.Value, out T v) ? v : def;

    /// <summary>A vector as an element with X, Y and Z attributes.</summary>
    public static XElement Vec(string name, Vec3d v)
        => v == null ? null : new XElement(name,
            new XAttribute("X", v.X), new XAttribute("Y", v.Y), new XAttribute("Z", v.Z));

    public static Vec3d Vec(XElement e)
        => e == null ? null : new Vec3d(
            XmlConvert.ToDouble(e.Attribute("X")?.Value ?? "0"),
            XmlConvert.ToDouble(e.Attribute("Y")?.Value ?? "0"),
            XmlConvert.ToDouble(e.Attribute("Z")?.Value ?? "0"));

    public static Vec3d Vec(XElement src, string name, Vec3d def)
        => src.Element(name) is { } e ? Vec(e) : def;

    /// <summary>A child object nested under a wrapper element named <paramref name="name"/>.</summary>
    public static XElement Child(string name, object obj, string baseDirectory, string relFile, bool exhibitionOnly)
        => obj is IMakeXmlSource m
            ? new XElement(name, m.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))
            : null;

    /// <summary>The object nested under the wrapper element, made by the factory from its element name.</summary>
    public static T Child<T>(XElement src, string name, string baseDirectory, T def)
        => src.Element(name) is { } e && e.HasElements ? Child<T>(e, baseDirectory) : def;

    /// <summary>The object whose element is the first child of <paramref name="wrapper"/>.</summary>
    public static T Child<T>(XElement wrapper, string baseDirectory)
        => XFactory.GenByChild<T>(wrapper, baseDirectory, null);

    /// <summary>
    /// An object loaded from a file: the element <c>{name}File</c> keeps the file path relative to
    /// the base directory, and the object itself is nested as well, so the project reads back the
    /// same object even where the file is gone or has changed.
    /// </summary>
    public static IEnumerable<XElement> FileOrChild(string name, object obj, string file,
        string baseDirectory, string relFile, bool exhibitionOnly)
        => [string.IsNullOrEmpty(file) ? null : new XElement(name + "File", file),
            Child(name, obj, baseDirectory, relFile, exhibitionOnly)];

    /// <summary>Reads what <see cref="FileOrChild"/> writes; the file is read only when nothing is nested.</summary>
    public static T FileOrChild<T>(XElement src, string name, string baseDirectory, out string file)
    {
        file = Str(src, name + "File", null);
        if (src.Element(name) is { HasElements: true })
            return Child<T>(src, name, baseDirectory, default);
        return string.IsNullOrEmpty(file) ? default : XFactory.GenByFile<T>(baseDirectory, file);
    }
}
