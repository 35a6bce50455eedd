// Stand-in for the cube-tree workpiece engine (Hi.Cbtr WorkpieceService): it keeps no meshed
// geometry. Writing gives a file with the stand-in head only; reading accepts such a file; export,
// diff and fly-piece removal report that nothing was computed.
using Hi.Common.Messages;
using Hi.Common.PathUtils;

namespace Hi.Cbtr;

public class WorkpieceService
{
    private readonly Func<string> baseDirectory;

    /// <param name="baseDirectory">Gives the folder relative paths start from.</param>
    public WorkpieceService(Func<string> baseDirectory = null)
    {
        this.baseDirectory = baseDirectory ?? (() => null);
    }

    /// <summary>True once meshed geometry was read or written.</summary>
    public bool IsMeshedGeomInit { get; private set; }

    private string Resolve(string relFile, PathAccess access)
        => PathPolicy.Current.Resolve(baseDirectory() ?? Directory.GetCurrentDirectory(), relFile.Replace('\\', '/'), access);

    public void ResetMeshedGeom() => IsMeshedGeomInit = false;

    public bool WriteMeshedGeom(string relFile, CancellationToken cancellationToken, IProgress<IMessage> progress)
    {
        var path = Resolve(relFile, PathAccess.Write);
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, CubeTreeFile.Head + "\n");
        IsMeshedGeomInit = true;
        progress?.SystemProgress(nameof(WriteMeshedGeom), $"{relFile}: written without geometry (stand-in).");
        return true;
    }

    public bool ReadMeshedGeom(string relFile, IProgress<IMessage> progress)
    {
        var path = Resolve(relFile, PathAccess.Read);
        if (CubeTreeFile.CheckHead(path) != CubeTreeFileHeadCheck.Valid)
        {
            progress?.SystemError(nameof(ReadMeshedGeom), $"{relFile}: no meshed geometry file.");
            return false;
        }
        IsMeshedGeomInit = true;
        return true;
    }

    /// <summary>Reads the file and attaches its nodes to <paramref name="pickables"/>; the stand-in has no nodes.</summary>
    public bool ReadMeshedGeom(string relFile, nint[] handles, CbtrPickable[] pickables, IProgress<IMessage> progress, ref CubeTreeRebindStats rebind)
    {
        if (!ReadMeshedGeom(relFile, progress))
            return false;
        rebind = default;
        return true;
    }

    public bool ExportMeshedGeomToStl(string relFile, double resolution_mm, bool balanceNeighbourLevels, IProgress<IMessage> progress)
    {
        var path = Resolve(relFile, PathAccess.Write);
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, "solid standin\nendsolid standin\n");
        progress?.SystemProgress(nameof(ExportMeshedGeomToStl), $"{relFile}: written without facets (stand-in).");
        return true;
    }

    public bool Diff(double detectionRadius_mm, double visualRadius_mm, IProgress<IMessage> progress)
    {
        progress?.SystemProgress(nameof(Diff), "No geometry to compare (stand-in).");
        return true;
    }

    public bool RemoveFlyPiece(IProgress<IMessage> progress)
    {
        progress?.SystemProgress(nameof(RemoveFlyPiece), "No fly piece (stand-in).");
        return true;
    }
}
