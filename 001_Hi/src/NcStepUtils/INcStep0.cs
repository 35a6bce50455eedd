namespace Hi.NcStepUtils;

/// <summary>A step of an NC program: its place in the run, time and tool.</summary>
public interface INcStep0
{
    int StepIndex { get; }
    TimeSpan WorkTime { get; }
    /// <summary>NaN when not set.</summary>
    double StepDuration_s { get; }
    int ToolId { get; }
}

public interface IGetNcStep
{
    INcStep0 GetNcStep();
}

/// <summary>An item carrying quantities that no fixed member holds, by key.</summary>
public interface IFlexDictionaryHost<T>
{
    Dictionary<string, T> FlexDictionary { get; set; }
}
