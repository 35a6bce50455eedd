namespace Hi.MillingForces;

/// <summary>Cutting kinematics.</summary>
public static class MillingUtil
{
    /// <summary>Feed per tooth, mm: the feed over one revolution shared by the teeth.</summary>
    public static double GetFeedPerTooth_mm(double feed_mmds, double spindleSpeed_radds, int toothNum)
        => feed_mmds * 2 * Math.PI / spindleSpeed_radds / toothNum;
}
