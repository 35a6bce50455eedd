using System;

namespace Hi.MillingForces.Training;

/// <summary>
/// A windowed first-contact: instead of requiring the whole pass on one
/// tool to span the target, it reports the first stretch whose
/// *accumulated touched time* reaches the target - the earliest legal
/// timing-test length.
/// </summary>
public sealed class FirstContactWindow
{
    /// <summary>
    /// A negative tool id means no tool was given, and the first touched step picks the tool.
    /// </summary>
    private readonly int toolIdValue;
    private readonly TimeSpan targetValue;
    private readonly int fromStepIndexValue;
    private TimeSpan accumulatedValue;
    private int touchedStepNumValue;
    private bool reachedValue;
    /// <summary>
    /// Stays -1 until a touched step at or after FromStepIndex is accepted.
    /// </summary>
    private int resolvedToolIdValue = -1;
    private int firstStepIndexValue = -1;
    private int lastStepIndexValue = -1;

    public FirstContactWindow(int toolId, TimeSpan target, int fromStepIndex = 0)
    {
        toolIdValue = toolId;
        targetValue = target;
        // Negative start indexes are clamped to 0, so every step index counts.
        fromStepIndexValue = Math.Max(0, fromStepIndex);
    }

    public int ToolId
    {
        get
        {
            return toolIdValue;
        }
    }
    public TimeSpan Target
    {
        get
        {
            return targetValue;
        }
    }
    public int FromStepIndex
    {
        get
        {
            return fromStepIndexValue;
        }
    }
    /// <summary>Tool the window resolved to (the explicit ToolId, or the
    /// first touched step's tool when no tool was given).</summary>
    public int ResolvedToolId
    {
        get
        {
            return resolvedToolIdValue;
        }
        private set
        {
            resolvedToolIdValue = value;
        }
    }
    /// <summary>Step index of the first touched step in the stretch,
    /// or -1.</summary>
    public int FirstStepIndex
    {
        get
        {
            return firstStepIndexValue;
        }
        private set
        {
            firstStepIndexValue = value;
        }
    }
    /// <summary>The last touched step folded into the stretch (the closing
    /// step once Reached), or -1.</summary>
    public int LastStepIndex
    {
        get
        {
            return lastStepIndexValue;
        }
        private set
        {
            lastStepIndexValue = value;
        }
    }
    /// <summary>The accumulated touched time.</summary>
    public TimeSpan Accumulated
    {
        get
        {
            return accumulatedValue;
        }
        private set
        {
            accumulatedValue = value;
        }
    }
    /// <summary>Count of touched steps folded into the accumulation.</summary>
    public int TouchedStepNum
    {
        get
        {
            return touchedStepNumValue;
        }
        private set
        {
            touchedStepNumValue = value;
        }
    }
    public bool Reached
    {
        get
        {
            return reachedValue;
        }
        private set
        {
            reachedValue = value;
        }
    }
    public bool HasContact
    {
        get
        {
            return (FirstStepIndex >= 0);
        }
    }

    /// <summary>Feed one classified step in pass order. Returns true when
    /// this step closes the stretch (the window is Reached).</summary>
    public bool Observe(int stepIndex, int toolId, bool isTouched, TimeSpan stepDuration)
    {
        // Once Reached, the window is frozen. Later steps, steps before FromStepIndex and
        // untouched steps never change the counts.
        if (Reached || stepIndex < FromStepIndex || !isTouched)
        {
            return false;
        }

        // The tool is fixed by the first accepted step. With an explicit ToolId, touched steps on
        // other tools are skipped before anything is resolved.
        if (ResolvedToolId < 0)
        {
            if (ToolId >= 0 && toolId != ToolId)
            {
                return false;
            }

            ResolvedToolId = toolId;
        }
        else
        {
            // Touched steps on another tool are skipped, not counted as a break, so the stretch
            // can span interleaved tools.
            if (toolId != ResolvedToolId)
            {
                return false;
            }
        }

        if (FirstStepIndex < 0)
        {
            FirstStepIndex = stepIndex;
        }

        LastStepIndex = stepIndex;
        TouchedStepNum++;
        // Untouched steps add no time, so the stretch measures contact time, not wall time. With a
        // 2 s target, touched steps of 0.5, 0.8 and 0.7 s reach it on the third step.
        Accumulated += stepDuration;
        // Reaching the target exactly closes the window. A zero or negative target closes it on
        // the first accepted step.
        if (Accumulated < Target)
        {
            return false;
        }

        Reached = true;
        return true;
    }

    public override string ToString()
    {
        if (!HasContact)
        {
            return $"{ala.atx.fo()}{ToolId}{ala.atx.fP()}{FromStepIndex}";
        }

        return $"{ala.atx.fo()}{ResolvedToolId}{ala.atx.fp()}{FirstStepIndex}{ala.atx.BF()}{LastStepIndex}{ala.atx.EZ()}{TouchedStepNum}{ala.atx.fQ()}{Accumulated.TotalSeconds.ToString(ala.atx.fq())}{ala.atx.fR()}{Target.TotalSeconds.ToString(ala.atx.fq())}{ala.atx.fr()}{(Reached ? ala.atx.Cb() : ala.atx.fS())}";
    }
}
