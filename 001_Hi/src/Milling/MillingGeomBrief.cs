using Hi.Common.CsvUtils;

namespace Hi.Milling;

/// <summary>The milling geometry of a step in brief.</summary>
public class MillingGeomBrief
{
    public double RemovalVolume_mm3 { get; set; } = double.NaN;

    /// <summary>Takes the brief's columns from a step row; a missing column keeps its value.</summary>
    public void SetByCsvDictionary(Dictionary<string, string> row, bool removeUsed)
    {
        if (CsvUtil.TryTakeDouble(row, nameof(RemovalVolume_mm3), removeUsed, out var v)) RemovalVolume_mm3 = v;
    }
}

public interface IMillingGeomBriefAccessor
{
    MillingGeomBrief MillingGeomBrief { get; set; }
}

public interface IGetMillingGeomBrief
{
    MillingGeomBrief GetMillingGeomBrief();
}
