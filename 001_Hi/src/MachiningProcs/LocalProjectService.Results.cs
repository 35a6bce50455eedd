using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.SqliteUtils;

namespace Hi.MachiningProcs;

/// <summary>The recording and review steps that the NC-result parts call by their short names.</summary>
public partial class LocalProjectService
{
    #region Recording

    /// <summary>Ends the recording: completes the recorder and reports where the result went.</summary>
    private void EndNcResultRecordingCore()
    {
        if (recordingTemplate == null)
        {
            WarnNotRecording();
            return;
        }
        FinishNcResultRecording(false, false, true, true, PlayerCancellationToken);
        if (lastNcResultCompletion is { ResultDirectory: { } directory } completion)
            ShellProgress?.SystemProgressFmt(Localize.NcResultRecording_Stopped,
                System.Runtime.CompilerServices.FormattableStringFactory.Create(Localize.NcResultRecording_Stopped_Fmt,
                    directory, completion.Counts.Steps,
                    completion.IsFinalized ? Localize.NcResult_Finalized : Localize.NcResult_NotFinalized,
                    completion.Luggage));
    }

    /// <summary>On a runtime reset: the recording so far ends as interrupted and recording goes on into a new result.</summary>
    private void RestartNcResultRecording()
    {
        lock (ncResultRecordingLock)
        {
            if (recordingTemplate == null)
                return;
            FinishNcResultRecording(true, false, false, false, CancellationToken.None, true);
            AttachRecorder();
        }
    }

    /// <summary>On the end of the session or service: background amends stop and the recording ends as interrupted.</summary>
    private void StopAmendsAndInterruptRecording()
    {
        CancelBackgroundAmends();
        lock (ncResultRecordingLock)
            if (recordingTemplate != null || ncResultRecorder != null)
                FinishNcResultRecording(true, false, true, false, CancellationToken.None);
    }

    /// <summary>After a play ended: the recorder learns that the play ran to its end.</summary>
    private void NoteNcResultPlayEnded()
    {
        lock (ncResultRecordingLock)
            ncResultRecorder?.NotePlayEnded();
    }

    /// <summary>Amends the finished results now.</summary>
    private void AmendPendingResultsNow() => AmendPendingResults(CancellationToken.None);

    /// <summary>The actual times of the steps changed: every finished result amends them again.</summary>
    private void MarkActualTimesChanged()
    {
        actualTimesChanged = true;
        foreach (PendingNcResultAmend pending in pendingAmends)
            pending.ActualTimesDue = true;
    }

    /// <summary>The step briefs of steps [begin, end) that the act runner holds.</summary>
    private IEnumerable<StepBrief> StepBriefsInRange(int begin, int end)
    {
        for (int index = begin; index < end; index++)
            if (MachiningActRunner.TryGetStepBrief(index, out var brief))
                yield return brief;
    }

    /// <summary>The actual times of steps [first, last] of the strip.</summary>
    private IEnumerable<NcResultActualTimeAmendment> ActualTimesInRange(int first, int last)
    {
        var strip = ClStrip;
        if (strip == null)
            yield break;
        for (int index = Math.Max(0, first); index <= last; index++)
            if (strip.GetStripPos(index, true)?.MachiningStep is { } step)
                yield return new NcResultActualTimeAmendment(index, step.ActualTime);
    }

    /// <summary>Where the act runner keeps the luggage of the played steps.</summary>
    private MachiningLuggageStore GetLuggageStore() => MachiningActRunner.Luggage;

    /// <summary>A digest shortened for messages.</summary>
    private static string ShortenDigest(string sha256) => sha256 is { Length: > 12 } ? sha256[..12] : sha256;

    /// <summary>Steps between two progress reports of a review replay.</summary>
    private static int ReviewProgressInterval() => 65536;

    #endregion

    #region Review

    private NcResultReview PeekOpenNcResultReview() => ncResultReview;

    private CancellationToken GetNcResultReviewCancellationToken()
        => PacePlayer.IsOnPlayerThread ? PlayerCancellationToken : CancellationToken.None;

    /// <summary>Clears what playing produced, so the replay fills an empty strip.</summary>
    private void PrepareNcResultReview(NcResultReview review, IProgress<IMessage> progress) => ClearPlayedRuntime(progress);

    /// <summary>Clears what playing produced: pending acts drain, then geometry, act state and strip are reset.</summary>
    private void ClearPlayedRuntime(IProgress<IMessage> progress)
    {
        MachiningActRunner.WaitAll();
        WorkpieceService.ResetMeshedGeom();
        MachiningActRunner.ResetStateAndClStrip(StepDiagnosticProgress, progress);
        ClStrip?.Clear();
    }

    private void ReplayNcResultReview(NcResultReview review, CancellationToken cancellationToken, IProgress<IMessage> progress)
        => ReplayNcResultSteps(review, cancellationToken, progress);

    private void FinishNcResultReviewLoad(NcResultReview review, IProgress<IMessage> progress)
    {
        LoadNcResultWct(review, progress);
        LoadNcLuggage(review, progress);
    }

    private void OnNcResultReviewLoaded() => InvalidateStepProperties(false);

    /// <summary>Closes the open review and clears what it replayed.</summary>
    private void CloseNcResultReviewCore(IProgress<IMessage> messageProgress)
    {
        if (PeekOpenNcResultReview() == null)
            return;
        TeardownNcResultReviewCore();
        ClearPlayedRuntime(messageProgress);
        ReportNcResultReviewClosed(messageProgress ?? ShellProgress);
    }

    #endregion
}
