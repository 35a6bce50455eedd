namespace Hi.Mapping;

/// <summary>Rules of laying measured shots onto machining steps.</summary>
public static class StepTimeShotUtil
{
    /// <summary>How the shots of one step are sampled over the tool's cycles.</summary>
    public enum CycleSamplingMode
    {
        /// <summary>Shots are averaged per spindle cycle.</summary>
        PerCycle,
        /// <summary>Shots are averaged per flute pass.</summary>
        FluteCycle,
        /// <summary>Shots are kept as measured, at uneven density.</summary>
        UnevenDensists,
    }
}
