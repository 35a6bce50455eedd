using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Numerical.MachiningMotionResolutionUtils;

/// <summary>Divides a cutting motion into one step per tooth pass.</summary>
public class FeedPerToothMachiningMotionResolution : IMachiningMotionResolution
{
    /// <summary>
    /// This is the name shown to the user, kept apart from XName.
    /// </summary>
    public const string ConstDisplayName = "Feed Per Tooth";

    public static string XName => nameof(FeedPerToothMachiningMotionResolution);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps an earlier generator, so calling Reg again is harmless.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FeedPerToothMachiningMotionResolution(c, d));
    }

    public FeedPerToothMachiningMotionResolution() { }

    /// <summary>
    /// The element carries no settings, so its content is ignored.
    /// </summary>
    public FeedPerToothMachiningMotionResolution(XElement src, string baseDirectory) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);
}
