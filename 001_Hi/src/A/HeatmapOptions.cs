/*
 * Groups a set of heatmap grids with the maps from tool and machine numbers to their rows, the NC
 * file name and the machines that saw contact. Every collection is created once and exposed
 * without a setter, so callers fill them in place.
 */
using System.Collections.Generic;

namespace A;

/// <summary>
/// Heatmap grids with their tool and machine row maps, the NC file and the
/// machines that saw contact.
/// </summary>
internal sealed class HeatmapOptions
{
    private readonly List<HeatmapMatrix> grid = new List<HeatmapMatrix>();
    private readonly Dictionary<int, int> toolRowByTool = new Dictionary<int, int>();
    private readonly Dictionary<int, int> machineRowByMachine = new Dictionary<int, int>();
    /// <summary>
    /// A HashSet, so adding the same machine twice keeps a single entry.
    /// </summary>
    private readonly HashSet<int> machinesWithContact = new HashSet<int>();
    private string ncFile;

    public List<HeatmapMatrix> Grid
    {
        get
        {
            return this.grid;
        }
    }
    public Dictionary<int, int> ToolRowByTool
    {
        get
        {
            return this.toolRowByTool;
        }
    }
    public Dictionary<int, int> MachineRowByMachine
    {
        get
        {
            return this.machineRowByMachine;
        }
    }
    public string NcFile
    {
        get
        {
            return this.ncFile;
        }
        set
        {
            this.ncFile = value;
        }
    }
    public HashSet<int> MachinesWithContact
    {
        get
        {
            return this.machinesWithContact;
        }
    }
}
