// Stand-in for the machining engine's cutter-location strip (Hi.CutterLocations.ClStrips): the list
// of cutter-location poses that playing appends, one per machining step, each carrying its step.
// Drawing is not done; the drawing flags are kept only.
using Hi.Geom;
using Hi.MachiningSteps;

namespace Hi.CutterLocations.ClStrips;

public class ClStrip : Hi.Disp.IDisplayee
{
    private readonly List<ClStripPos> stripPoses = new();

    /// <summary>Draws the strip; the stand-in draws nothing.</summary>
    public void Display(Hi.Disp.Bind bind) { }

    /// <summary>Held for reading while poses are read; taken for writing to clear the strip.</summary>
    public ReaderWriterLockSlim StripPosesClearLock { get; } = new(LockRecursionPolicy.SupportsRecursion);

    /// <summary>Raised for each pose appended.</summary>
    public event Action<ClStripPos> PosAdded;

    /// <summary>The poses; read under <see cref="StripPosesClearLock"/>.</summary>
    public IReadOnlyList<ClStripPos> StripPoses => stripPoses;

    public int StripPosesCount
    {
        get { lock (stripPoses) return stripPoses.Count; }
    }

    public ClStripPos GetStripPos(int index, bool inRange)
    {
        lock (stripPoses)
            return index >= 0 && index < stripPoses.Count ? stripPoses[index] : null;
    }

    /// <summary>Appends one pose and returns it.</summary>
    public ClStripPos Add(object state, dvec3d_t? programCl)
    {
        ClStripPos pos;
        lock (stripPoses)
        {
            pos = new ClStripPos(stripPoses.Count, state, programCl);
            stripPoses.Add(pos);
        }
        CallRefreshDrawing = true;
        PosAdded?.Invoke(pos);
        return pos;
    }

    /// <summary>Appends poses in order and returns the index of the first.</summary>
    public int AddRange(IReadOnlyList<(object State, dvec3d_t? ProgramCl)> items)
    {
        int start;
        var added = new List<ClStripPos>(items.Count);
        lock (stripPoses)
        {
            start = stripPoses.Count;
            foreach (var (state, cl) in items)
            {
                var pos = new ClStripPos(stripPoses.Count, state, cl);
                stripPoses.Add(pos);
                added.Add(pos);
            }
        }
        CallRefreshDrawing = true;
        foreach (var pos in added)
            PosAdded?.Invoke(pos);
        return start;
    }

    public List<T> StripPosesThreadSafeSelect<T>(Func<ClStripPos, T> selector)
    {
        StripPosesClearLock.EnterReadLock();
        try
        {
            lock (stripPoses)
                return stripPoses.Select(selector).ToList();
        }
        finally
        {
            StripPosesClearLock.ExitReadLock();
        }
    }

    public void Clear()
    {
        StripPosesClearLock.EnterWriteLock();
        try
        {
            lock (stripPoses)
                stripPoses.Clear();
        }
        finally
        {
            StripPosesClearLock.ExitWriteLock();
        }
        CallRefreshDrawing = true;
    }

    /// <summary>True when the drawing of the strip is out of date.</summary>
    public bool CallRefreshDrawing { get; set; }

    /// <summary>Marks the drawing as refreshed; the stand-in draws nothing.</summary>
    public void RefreshDrawingInRendering(bool forced) => CallRefreshDrawing = false;

    /// <summary>Whether the poses are drawn as dots (a drawing flag, kept only).</summary>
    public bool IsShowDot { get; set; } = true;

    /// <summary>
    /// The view framing the strip, whose poses are in program-zero coordinates and reach the view
    /// through <paramref name="programZeroToView"/>; nothing is drawn, so the given view is kept.
    /// </summary>
    public Hi.Disp.SketchView GetFittingView(Hi.Disp.SketchView view, mat4d_t? programZeroToView) => view;
}
