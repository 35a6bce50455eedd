namespace Hi.MachiningProcs;

/// <summary>Why a review hold (open or close of an NC-result review) is refused.</summary>
internal enum NcResultReviewHoldRefusal
{
    None,
    PlayerLocked,
    OtherThreadRunning,
    PlayingActOffPlayerThread,
    TeardownInFlight,
}
