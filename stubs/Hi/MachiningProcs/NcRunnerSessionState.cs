// Stand-in for the NC runner's session state (the NC execution engine is not in the repository):
// only the freeze lag that NcResultRecorder reads.
namespace Hi.MachiningProcs;

/// <summary>Session state of the NC runner.</summary>
public static class NcRunnerSessionState
{
    /// <summary>Syntax pieces that may still change after they ran; the stand-in runner freezes each piece when it runs.</summary>
    public const int FreezeLagPieceCount = 1;
}
