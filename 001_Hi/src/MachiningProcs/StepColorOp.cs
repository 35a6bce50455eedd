namespace Hi.MachiningProcs;

/// <summary>Comparison of a <see cref="StepColorTerm"/>; written in XML by its name.</summary>
public enum StepColorOp
{
    Gt,
    Ge,
    Lt,
    Le,
    Eq,
    Ne,
    /// <summary>The step has a value for the key; no threshold.</summary>
    HasValue,
    /// <summary>The step has no value for the key; no threshold.</summary>
    NoValue,
}

/// <summary>How a <see cref="StepColorCondition"/> joins its terms; written in XML by its name.</summary>
public enum StepColorJoin
{
    All = 0,
    Any,
}
