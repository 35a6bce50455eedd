using Hi.Machining;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>
/// A successful neck or end estimate of one tool, kept for the holder-zero and Fourier-fit check.
/// </summary>
public sealed record ValidatableSetupAngleEstimate(
    int ToolId, IMachiningTool ToolGeometryElement, SampleFlag TransverseChannel,
    int FluteNum, double Period_deg, SetupAngleEstimate Estimate);
