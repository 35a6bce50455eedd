using Hi.Common.CsvUtils;

namespace Hi.Physics;

/// <summary>The physical state a step hands on to the next, in brief.</summary>
public class SeqPhysicsBrief(double toolTemperature_K, double workpieceTemperature_K)
{
    public double ToolTemperature_K { get; set; } = toolTemperature_K;
    public double WorkpieceTemperature_K { get; set; } = workpieceTemperature_K;

    /// <summary>Takes the brief's columns from a step row; a missing column keeps its value.</summary>
    public void SetByCsvDictionary(Dictionary<string, string> row, bool removeUsed)
    {
        if (CsvUtil.TryTakeDouble(row, nameof(ToolTemperature_K), removeUsed, out var v)) ToolTemperature_K = v;
        if (CsvUtil.TryTakeDouble(row, nameof(WorkpieceTemperature_K), removeUsed, out v)) WorkpieceTemperature_K = v;
    }
}

public interface ISuccessivePhysicsBriefAccessor
{
    SeqPhysicsBrief SeqPhysicsBrief { get; set; }
}
