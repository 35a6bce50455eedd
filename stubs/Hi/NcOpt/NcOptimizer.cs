// Stand-in for the NC optimiser (Hi.NcOpt): no feedrate is optimised. Each program is written as
// the played cutter locations with their feeds unchanged, and a warning says so.
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningProcs;

namespace Hi.NcOpt;

public static class NcOptimizer
{
    public static IReadOnlyList<string> OptimizeToFiles(NcOptOption option, string pathTemplate, MachiningSession session,
        ClStrip clStrip, IProgress<IMessage> progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.SystemWarning(nameof(OptimizeToFiles), "Feedrates are not optimised (stand-in); the played path is written unchanged.");
        return session.ConvertClToNcFiles(Path.HasExtension(pathTemplate) ? pathTemplate : pathTemplate + ".nc", clStrip, progress);
    }
}
