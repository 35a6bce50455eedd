using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Numerical.MachiningMotionResolutionUtils;

/// <summary>Divides a motion into steps of at most a fixed length and a fixed rotary angle.</summary>
public class FixedMachiningMotionResolution : IMachiningMotionResolution
{
    /// <summary>
    /// This is the name shown to the user, kept apart from XName.
    /// </summary>
    public const string ConstDisplayName = "Fixed";

    public static string XName => nameof(FixedMachiningMotionResolution);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps an earlier generator, so calling Reg again is harmless.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FixedMachiningMotionResolution(c, d));
    }

    public FixedMachiningMotionResolution() { }

    public FixedMachiningMotionResolution(double linearResolution_mm, double rotaryResolution_deg)
    {
        LinearResolution_mm = linearResolution_mm;
        RotaryResolution_deg = rotaryResolution_deg;
    }

    public FixedMachiningMotionResolution(XElement src, string baseDirectory)
    {
        // The current values, 1 mm and 1 degree unless set, are passed as the fallbacks.
        LinearResolution_mm = ModelXml.Double(src, nameof(LinearResolution_mm), LinearResolution_mm);
        RotaryResolution_deg = ModelXml.Double(src, nameof(RotaryResolution_deg), RotaryResolution_deg);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(LinearResolution_mm), LinearResolution_mm),
            new XElement(nameof(RotaryResolution_deg), RotaryResolution_deg));

    /// <summary>
    /// For example, a 10 mm move at the default is cut into at least 10 steps.
    /// </summary>
    public double LinearResolution_mm { get; set; } = 1;
    public double RotaryResolution_deg { get; set; } = 1;
}
