// Stand-in for the cube-tree engine's pickable objects (Hi.Cbtr): the things that nodes of the
// meshed workpiece geometry can be attached to. No geometry is kept; only the attachment handle.
namespace Hi.Cbtr;

public abstract class CbtrPickable
{
    /// <summary>Handle of the geometry node attached to this object; 0 for none.</summary>
    public long NativeAttachmentHandle { get; set; }
}

/// <summary>What the head of a meshed-geometry file says.</summary>
public enum CubeTreeFileHeadCheck
{
    None,
    Valid,
    Invalid,
}

/// <summary>The meshed-geometry (<c>.wct</c>) file of the stand-in: a head line and nothing else.</summary>
public partial class CubeTreeFile
{
    public const string Head = "HiCbtr meshed geometry (stand-in, no geometry)";

    public static CubeTreeFileHeadCheck CheckHead(string path)
    {
        if (path == null || !File.Exists(path))
            return CubeTreeFileHeadCheck.None;
        using var reader = new StreamReader(path);
        return reader.ReadLine() == Head ? CubeTreeFileHeadCheck.Valid : CubeTreeFileHeadCheck.Invalid;
    }
}
