namespace Hi.MillingForces.Training;

/// <summary>
/// 训练结果数据包。
/// </summary>
public class MillingParaTrainResult
{
    /// <summary>训练标识：例如 "A.LLS" 或 "B.GAS"。</summary>
    public string? Kind { get; set; }
    /// <summary>样本级丢弃标记与得分。</summary>
    public string? SampleFlags { get; set; }
    /// <summary>
    /// Share of samples dropped as outliers, for example 3 of 20 gives 0.15 with FilteredSampleNum
    /// then 17. This class never checks the value, so the code that fills it sets the scale.
    /// </summary>
    public double OutlierRatio { get; set; }

    /// <summary>是否过判据。</summary>
    public bool Succeeded { get; set; }
    /// <summary>落盘的 para 文件相对路径（相对 srcMechDir）。</summary>
    public string? DstRelFile { get; set; }
    /// <summary>para 的逻辑名（如 LD1/RD6）。</summary>
    public string? ParaName { get; set; }
    /// <summary>hsdata 中的 para 类型名（含变量、作为 Dictionary 键）。</summary>
    public string? ParaTypeName { get; set; }
    /// <summary>Label 用的备注，如 "R=0.52 剔 3 点"。</summary>
    public string? Note { get; set; }
    /// <summary>相关系数 R（训练结果的相关性判据依据）。</summary>
    public double? CorrelationR { get; set; }
    /// <summary>异常排除后剩余样本数。</summary>
    public int FilteredSampleNum { get; set; }
    /// <summary>待落盘的 para XML 全文。</summary>
    public string? ParaXml { get; set; }
    /// <summary>训练完成时间（UTC）。</summary>
    public DateTime TrainedAtUtc { get; set; }
}
