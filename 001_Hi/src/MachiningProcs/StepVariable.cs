using System;
using System.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom.UnitUtils;

namespace Hi.MachiningProcs;

/// <summary>
/// A step variable: key, display name, unit, display format and an expression body, serialised as
/// an XML element.
/// </summary>
public class StepVariable
    : IMakeXmlSource
{
    /// <summary>
    /// Display format used when none is given.
    /// </summary>
    public const string DefaultFormat = "G4";
    /// <summary>
    /// Element name of a step variable.
    /// </summary>
    public static string XName => "var";

    /// <summary>Key of the variable.</summary>
    public string Key { get; set; }

    /// <summary>Display name. <c>null</c> omits the attribute.</summary>
    public string Name { get; set; }

    /// <summary>Unit of the value. Setting it clears <see cref="UnknownUnitName"/>.</summary>
    public PhysicsUnit Unit
    {
        get;
        set
        {
            field = value;
            // The constructor relies on this. It sets Unit only on the enum branch, so a parsed
            // enum never sits next to a leftover unknown name.
            UnknownUnitName = null; // specifying an enum takes priority
        }
    }

    /// <summary>
    /// A unit name not defined in <see cref="PhysicsUnit"/>, kept as read and written back in place of
    /// <see cref="Unit"/>. <c>null</c> = the unit is given by the enum.
    /// </summary>
    public string UnknownUnitName { get; private set; }

    /// <summary>
    /// Display format of the value (<see cref="DefaultFormat"/> by default).
    /// </summary>
    public string Format { get; set; } = DefaultFormat;

    /// <summary>
    /// Expression text of the variable.
    /// </summary>
    public string Body { get; set; }

    /// <summary>Creates an empty variable.</summary>
    public StepVariable()
    {
    }

    /// <summary>Reads a variable from <paramref name="src"/> (<see langword="null"/> leaves it empty).</summary>
    public StepVariable(System.Xml.Linq.XElement src)
    {
        // With no source element, Format keeps its initial default.
        if (src == null)
        {
            return;
        }

        Key = (string)src.Attribute("key");
        Name = (string)src.Attribute("name");
        // Unit — an enum value if PhysicsUnit defines the name, otherwise kept as UnknownUnitName
        // so that it is not lost.
        var unitText = (string)src.Attribute("unit");
        // With no braces, the else belongs to the inner if. A missing unit attribute therefore
        // leaves Unit at its default and UnknownUnitName null, so writing emits the default enum
        // name.
        if (unitText != null)
        if (Enum.IsDefined(typeof(PhysicsUnit), unitText))
            Unit = Enum.Parse<PhysicsUnit>(unitText);
        else
            UnknownUnitName = unitText; // name not in the current enum — kept as string
        // Only a missing attribute falls back to the default. An empty format attribute is kept as
        // empty.
        Format = (string)src.Attribute("format") ?? DefaultFormat;
        Body = src.Element("body")?.Value;
    }

    /// <summary>Makes the XML element.</summary>
    public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        // A null Key or Body is written as empty and reads back as an empty string, not null. A
        // null Name omits the attribute, so it reads back as null.
        return new(XName,
            new System.Xml.Linq.XAttribute("key", ReplaceInvalidXmlChars(Key) ?? string.Empty),
            Name == null ? null : new System.Xml.Linq.XAttribute("name", ReplaceInvalidXmlChars(Name)),
            new System.Xml.Linq.XAttribute("unit", UnknownUnitName ?? Unit.ToString()),
            new System.Xml.Linq.XAttribute("format", ReplaceInvalidXmlChars(Format) ?? DefaultFormat),
            new System.Xml.Linq.XElement("body", ReplaceInvalidXmlChars(Body) ?? string.Empty));
    }

    /// <summary>
    /// Replaces each code unit that XML cannot hold with a space, leaving valid characters and
    /// intact surrogate pairs untouched.
    /// </summary>
    internal static string ReplaceInvalidXmlChars(string s)
    {
        return s == null || s.All(System.Xml.XmlConvert.IsXmlChar)
                   ? s
                   : string.Concat(s.Select(
                                        (c, j) => System.Xml.XmlConvert.IsXmlChar(c) ||
                                                  char.IsHighSurrogate(c) &&
                                                  j + 1 < s.Length && char.IsLowSurrogate(s[j + 1]) ||
                                                  char.IsLowSurrogate(c) &&
                                                  j > 0 && char.IsHighSurrogate(s[j - 1])
                                                      ? c
                                                      : ' '));
    }
}
