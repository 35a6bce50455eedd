// Stand-in for the milling-force licence: the steps the licence engine grants to milling-force
// training and sampling. It answers from the licence engine stand-in, which refuses every
// feature, so no step remains and every sampling is refused.
namespace Hi.MillingForces;

public static class MillingForceLicense
{
    /// <summary>Licensed milling-force steps left; 0 refuses sampling.</summary>
    public static int RemainedStep => (int)Math.Min(int.MaxValue, Hi.Licenses.LicenseCaps.LeaseStepsLeft);
}
