/*
 * Holds one heatmap grid: its cells, tool and bin counts, and the value and force scale
 * statistics. Every property is a plain stored value with no computing, sorting or checks, so
 * callers must set each figure and keep it consistent with the cells they add. The cell list is
 * created once and has no setter, so callers fill and clear it in place.
 */
using System.Collections.Generic;

namespace A;

/// <summary>
/// Tool x Bin heatmap grid: one row per active tool, one column per signal
/// bin (multi-signal component-major), with the value and force scale
/// statistics of its cells.
/// </summary>
internal sealed class HeatmapMatrix
{
    /// <summary>
    /// Read-only reference: the list is never replaced, so a reference a caller keeps to Cells
    /// stays current.
    /// </summary>
    private readonly List<HeatmapCell> cells = new List<HeatmapCell>();
    private int binCount;
    private int toolCount;
    /// <summary>
    /// Starts at 0, unlike the NaN defaults below, so an unset maximum cannot be told apart from a
    /// real zero.
    /// </summary>
    private double valueMax;
    /// <summary>
    /// NaN until set, and any comparison with NaN is false, so test with double.IsNaN before using
    /// these as scale bounds.
    /// </summary>
    private double valueP99 = double.NaN;
    private double valueP95 = double.NaN;
    private double valueMin = double.NaN;
    /// <summary>
    /// Defaults to one column per bin; the setter accepts any value, including 0 or a negative
    /// number.
    /// </summary>
    private int columnsPerBin = 1;
    /// <summary>
    /// Starts true, so a new grid reports force data until a caller clears this.
    /// </summary>
    private bool hasForce = true;
    private double forceMax = double.NaN;
    private double forceP99 = double.NaN;
    private double medianForceMax;
    private bool isApproximate;

    public List<HeatmapCell> Cells
    {
        get
        {
            return this.cells;
        }
    }
    public int BinCount
    {
        get
        {
            return this.binCount;
        }
        set
        {
            this.binCount = value;
        }
    }
    public int ToolCount
    {
        get
        {
            return this.toolCount;
        }
        set
        {
            this.toolCount = value;
        }
    }
    public double ValueMax
    {
        get
        {
            return this.valueMax;
        }
        set
        {
            this.valueMax = value;
        }
    }
    public double ValueP99
    {
        get
        {
            return this.valueP99;
        }
        set
        {
            this.valueP99 = value;
        }
    }
    public double ValueP95
    {
        get
        {
            return this.valueP95;
        }
        set
        {
            this.valueP95 = value;
        }
    }
    public double ValueMin
    {
        get
        {
            return this.valueMin;
        }
        set
        {
            this.valueMin = value;
        }
    }
    public int ColumnsPerBin
    {
        get
        {
            return this.columnsPerBin;
        }
        set
        {
            this.columnsPerBin = value;
        }
    }
    public bool HasForce
    {
        get
        {
            return this.hasForce;
        }
        set
        {
            this.hasForce = value;
        }
    }
    public double ForceMax
    {
        get
        {
            return this.forceMax;
        }
        set
        {
            this.forceMax = value;
        }
    }
    public double ForceP99
    {
        get
        {
            return this.forceP99;
        }
        set
        {
            this.forceP99 = value;
        }
    }
    public double MedianForceMax
    {
        get
        {
            return this.medianForceMax;
        }
        set
        {
            this.medianForceMax = value;
        }
    }
    public bool IsApproximate
    {
        get
        {
            return this.isApproximate;
        }
        set
        {
            this.isApproximate = value;
        }
    }
}
