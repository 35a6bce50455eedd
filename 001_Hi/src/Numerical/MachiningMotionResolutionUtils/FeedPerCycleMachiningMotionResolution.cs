using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Numerical.MachiningMotionResolutionUtils;

/// <summary>Divides a cutting motion into one step per spindle revolution.</summary>
public class FeedPerCycleMachiningMotionResolution : IMachiningMotionResolution
{
    /// <summary>
    /// This is the name shown to the user, kept apart from XName.
    /// </summary>
    public const string ConstDisplayName = "Feed Per Cycle";

    public static string XName => nameof(FeedPerCycleMachiningMotionResolution);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps an earlier generator, so calling Reg again is harmless.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FeedPerCycleMachiningMotionResolution(c, d));
    }

    public FeedPerCycleMachiningMotionResolution() { }

    /// <summary>
    /// The element carries no settings, so its content is ignored.
    /// </summary>
    public FeedPerCycleMachiningMotionResolution(XElement src, string baseDirectory) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);
}
