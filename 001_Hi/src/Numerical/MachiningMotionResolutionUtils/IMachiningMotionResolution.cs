using Hi.Common.XmlUtils;

namespace Hi.Numerical.MachiningMotionResolutionUtils;

/// <summary>How finely a motion is divided into simulated steps.</summary>
public interface IMachiningMotionResolution : IMakeXmlSource
{
}
