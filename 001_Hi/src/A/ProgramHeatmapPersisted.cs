/*
 * Holds an already built program heatmap: one flat bin array plus the tool-to-row map, scale
 * maxima, flags and title needed to draw it. Like the other heatmap types, it only stores what
 * callers set.
 */
using System.Collections.Generic;

namespace A;

/// <summary>
/// Thin persisted program heatmap: lets the comparison render a program
/// leaf without rebuilding its bins.
/// </summary>
internal sealed class ProgramHeatmapPersisted
{
    private readonly Dictionary<int, int> toolRowByTool = new Dictionary<int, int>();
    /// <summary>
    /// Null until assigned; the setter keeps the caller's array reference, so later changes made
    /// through that reference show here too.
    /// </summary>
    private double[] bins;
    private double valueMax = double.NaN;
    /// <summary>
    /// HasForce defaults to false here and ValueMax to NaN, the opposite of HeatmapMatrix's true
    /// and 0, so code reading both types cannot rely on one shared default.
    /// </summary>
    private bool hasForce;
    private double forceMax = double.NaN;
    private bool isApproximate;
    private string title;

    public Dictionary<int, int> ToolRowByTool
    {
        get
        {
            return this.toolRowByTool;
        }
    }
    public double[] Bins
    {
        get
        {
            return this.bins;
        }
        set
        {
            this.bins = value;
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
    public string Title
    {
        get
        {
            return this.title;
        }
        set
        {
            this.title = value;
        }
    }
}
