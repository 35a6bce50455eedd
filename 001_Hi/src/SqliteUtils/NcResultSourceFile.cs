namespace Hi.SqliteUtils;

/// <summary>NC計算結果に使用したファイル情報。</summary>
/// <param name="FileIndex">
/// 使用したファイルのファイル番号。0 以上の値。0 から順に小さな値、
/// かつ連続する値。
/// </param>
/// <param name="FilePath">使用したファイル名。</param>
public readonly record struct NcResultSourceFile(int FileIndex, string FilePath);
