using System.Collections.Concurrent;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Mapping;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

// Written while the training parts of MillingTraining are not yet in the build: exactly the members
// the project service calls, with no training. To be joined with (replaced by) the training parts.
public static partial class MillingTraining
{
    /// <summary>Step-variable keys the training writes; none while no training is built.</summary>
    public static string[] StepQuantityNames => [];

    public static ICuttingPara GatherAndGetUpdate(ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary,
        ClStrip clStrip, ICuttingPara anchorPara, SampleFlag sampleFlags, double outlierRatio, int cycleDivisionNum,
        IProgress<IMessage> messageProgress, CancellationToken cancellationToken)
    {
        messageProgress?.SystemError(nameof(MillingTraining), "Milling-parameter training is not built.");
        return null;
    }

    public static List<SetupAngleEstimate> GatherAndEstimateSetupAngle(ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary,
        ClStrip clStrip, ICuttingPara knownPara, SampleFlag sampleFlags, double outlierRatio, int cycleDivisionNum,
        IProgress<IMessage> messageProgress, CancellationToken cancellationToken, IReadOnlyList<string> mcCodes = null)
    {
        messageProgress?.SystemError(nameof(MillingTraining), "Setup-angle estimation is not built.");
        return [];
    }
}
