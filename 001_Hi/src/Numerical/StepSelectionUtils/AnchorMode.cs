namespace Hi.Numerical.StepSelectionUtils;

/// <summary>Which step a selection bound at a given time or position snaps to.</summary>
public enum AnchorMode
{
    /// <summary>The step at or before the bound.</summary>
    Floor,
    /// <summary>The step nearest the bound.</summary>
    Closest,
    /// <summary>The step at or after the bound.</summary>
    Ceil,
}
