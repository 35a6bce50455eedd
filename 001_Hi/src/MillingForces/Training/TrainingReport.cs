namespace Hi.MillingForces.Training;

/// <summary>
/// Counts of the steps a training pass skipped for want of a layer engagement.
/// </summary>
public sealed class TrainingReport
{
    /// <summary>Steps skipped with no engagement provider.</summary>
    public int ContinueNum { get; private set; }
    /// <summary>Steps skipped because the provider gave nothing.</summary>
    public int DeclineNum { get; private set; }
    /// <summary>Set once the cutter warning of the pass is due.</summary>
    public bool CutterWarning { get; private set; }

    public void EnsureCutterWarning() => CutterWarning = true;
    public void AddContinue() => ContinueNum++;
    public void AddDecline() => DeclineNum++;
}
