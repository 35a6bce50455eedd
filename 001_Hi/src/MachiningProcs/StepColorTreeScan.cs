/*
 * Result records: a scan over a step range with per-leaf results and skip, fault and timing
 * counts, and a trace of one evaluation.
 */
namespace Hi.MachiningProcs;

public sealed record StepColorTreeScan(
    int Begin, int End, int ScannedSteps,
    IReadOnlyList<StepColorTreeScanLeaf> Leaves,
    int NoValueSteps, double NoValueSeconds, int FaultedSteps,
    int SkippedPositions, double ElapsedSeconds, int StoreReads,
    bool Completed
);

public sealed record StepColorTreeTrace(
    int? LeafId, double LeafValue, IReadOnlyList<double> Values,
    IReadOnlyList<CompiledStepColorTree.Visit> Visits, string? Error
);
