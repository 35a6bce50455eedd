namespace Hi.SqliteUtils
{
    /// <summary>
    /// 一个结果拆分小步的一行。
    /// </summary>
    /// <param name="StepIndex">步编号。</param>
    /// <param name="PieceId">部件 Id。</param>
    /// <param name="ToolId">工具 Id。</param>
    /// <param name="IsTouched">是否触碰（接触部件）。</param>
    /// <param name="Status">状态代码。</param>
    /// <param name="IsRapid">是否快速定位。</param>
    /// <param name="EndTimecodeTicks">结束时间码。</param>
    /// <param name="SentenceIndex">起因拆分的源 Sentence 索引。</param>
    public readonly record struct NcResultStepRow(
        int StepIndex,
        int PieceId,
        int ToolId,
        bool IsTouched,
        byte Status,
        bool IsRapid,
        long EndTimecodeTicks,
        int SentenceIndex);
}
