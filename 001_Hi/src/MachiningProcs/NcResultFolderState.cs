namespace Hi.MachiningProcs;

/// <summary>NC 加工結果ディレクトリの状態を保持する。</summary>
public sealed record NcResultFolderState(
  string Directory,
  bool Exists,
  bool IsRecording,
  bool IsUnderReview,
  NcResultEntry? Entry);
