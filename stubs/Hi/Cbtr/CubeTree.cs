// Stand-in for the cube-tree workpiece geometry engine (Hi.Cbtr.CubeTree, not in the repository):
// only the process-wide display cache size that the user config reads and sets.
namespace Hi.Cbtr;

public static class CubeTree
{
    /// <summary>The display cache size in MB, shared by every user config.</summary>
    public static long DispCacheMb { get; set; } = 1024;
}
