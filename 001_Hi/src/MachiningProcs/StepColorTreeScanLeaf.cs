namespace Hi.MachiningProcs;

/// <summary>
/// A realized leaf node of the coloring tree.
/// </summary>
public sealed record StepColorTreeScanLeaf(int Id, int Steps, double Seconds, int FirstStepIndex);
