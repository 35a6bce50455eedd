using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcOpt;

/// <summary>
/// The options of the NC optimisation: which feedrate rules apply and the limits and factors they
/// use. Each option is written to XML as an element of its own name.
/// </summary>
public class NcOptOption : IMakeXmlSource
{
    /// <summary>
    /// TryAdd keeps any generator already registered under this name.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new NcOptOption(c, d, e, f, g));
    }

    public static string XName => nameof(NcOptOption);

    public NcOptOption() { }

    public NcOptOption(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] res)
    {
        // A missing element keeps the default of its option.
        foreach (var property in OptionProperties)
        {
            if (src.Element(property.Name) is not XElement element)
                continue;
            // The text must be in XmlConvert form, such as "true", "0" or "1.5"; other text throws
            // instead of keeping the default.
            property.SetValue(this, property.PropertyType == typeof(bool)
                ? XmlConvert.ToBoolean(element.Value)
                : XmlConvert.ToDouble(element.Value));
        }
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, OptionProperties.Select(p => new XElement(p.Name, p.GetValue(this))));

    /// <summary>
    /// Every option is a bool or a double, so the memberwise copy shares no state with the source.
    /// </summary>
    public NcOptOption Duplicate() => (NcOptOption)MemberwiseClone();

    /// <summary>
    /// Every public writable bool or double property is an option, so adding one puts it in the XML
    /// with no further code. A property of any other type is never saved.
    /// </summary>
    private static readonly PropertyInfo[] OptionProperties = typeof(NcOptOption)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(double)))
        .ToArray();

    public bool EnableFeedrate { get; set; } = true;
    public double ExtendedPreDistance_mm { get; set; } = 1;
    public double ExtendedPostDistance_mm { get; set; } = 1;
    public double PreferedForce_N { get; set; } = 200;
    public double YieldingSafetyFactor { get; set; } = 2;
    public double YieldingUtilizationFactor { get; set; } = 1;
    public double ThermalYieldSafetyFactor { get; set; } = 2;
    public double ThermalYieldUtilizationFactor { get; set; } = 1;
    public double SpindleTorqueSafetyFactor { get; set; } = 1.5;
    public double SpindleTorqueUtilizationFactor { get; set; } = 1;
    public double SpindlePowerSafetyFactor { get; set; } = 1.5;
    public double SpindlePowerUtilizationFactor { get; set; } = 1;
    public double RapidFeed_mmdmin { get; set; } = 10000;
    public double MinFeedrate_mmdmin { get; set; } = 10;
    public double MaxFeedrate_mmdmin { get; set; } = 10000;
    public double MaxAcceleration_mmds2 { get; set; } = 1000;
    public double MaxJerk_mmds3 { get; set; } = 10000;
    public bool EnableInterpolation { get; set; }
    public double FeedrateAssignmentRatio { get; set; } = 1;
    public double MinFeedPerTooth_mm { get; set; } = 0.01;
    public double MaxFeedPerTooth_mm { get; set; } = 0.5;
    public bool EnableForwardCompensation { get; set; }
    public bool EnableSideCompensation { get; set; }
    public bool EnableDepthCompensation { get; set; }
}
