namespace Hi.SessionCommands;

/// <summary>What a <see cref="RecordNcResultCommand"/> does.</summary>
public enum RecordNcResultActionEnum
{
    BeginRecording,
    EndRecording,
}

/// <summary>What a <see cref="ReviewNcResultCommand"/> does.</summary>
public enum ReviewNcResultActionEnum
{
    OpenReview,
    CloseReview,
}
