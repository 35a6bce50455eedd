// Stand-in for the machining engine's act pipeline (MachiningActRunner): it runs each step's acts
// in place (no pump thread, so nothing is ever pending), hands the step to the result sink, keeps
// the briefs written to its physics channels, and computes no physics.
using System.Collections.Concurrent;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.Physics;

namespace Hi.MachiningProcs;

public class MachiningActRunner : IDisposable
{
    private readonly ConcurrentDictionary<int, StepBrief> briefs = new();

    public MachiningActRunner()
    {
        StepPhysicsChannels = new StepPhysicsChannels(briefs);
        StepPhysicsChannelReader = new StepPhysicsChannelReader(briefs);
    }

    /// <summary>Receives each step run; the NC-result recorder while recording.</summary>
    public IMachiningResultSink ResultSink { get; set; }

    /// <summary>The state of the acts: the tool in the spindle.</summary>
    public StateActRunner StateActRunner { get; } = new();

    public StepPhysicsChannels StepPhysicsChannels { get; }

    public StepPhysicsChannelReader StepPhysicsChannelReader { get; }

    public ToolStressHighWater ToolStressHighWater { get; } = new();

    /// <summary>Where luggage (per-step force data) would be kept; none is kept.</summary>
    public MachiningLuggageStore Luggage { get; } = new();

    public bool IsOnPumpThread => false;

    public bool IsPipelineDead => false;

    /// <summary>Acts run in place, so nothing is left to wait for.</summary>
    public void WaitAll()
    {
    }

    /// <summary>Hands a step that ran to the result sink.</summary>
    public void Submit(MachiningStep step) => ResultSink?.AddMachiningStep(step.ToRecord());

    public bool TryGetStepBrief(int stepIndex, out StepBrief brief) => briefs.TryGetValue(stepIndex, out brief);

    public void ResetStateAndClStrip(IProgress<IMessage> diagnosticProgress, IProgress<IMessage> progress)
    {
        StateActRunner.ToolId = 0;
        briefs.Clear();
    }

    /// <summary>
    /// No physics is computed: the steps (those of <paramref name="toolId"/> when it is given) keep their
    /// values, and the outcome says so with the range of those steps.
    /// </summary>
    public Hi.MachiningProcs.StepPhysicsRecomputeResult RecomputeStepPhysics(ClStrip clStrip, bool enablePhysics, int? criticalStepIndex,
        int? toolId, IProgress<IMessage> progress, CancellationToken cancellationToken)
    {
        var steps = (clStrip?.StripPosesThreadSafeSelect(p => p) ?? [])
            .Where(p => toolId == null || p.MachiningStep?.ToolId == toolId).Select(p => p.Index).DefaultIfEmpty(-1).ToList();
        return new(enablePhysics ? StepPhysicsRecomputeOutcome.VisualOnlyMissing : StepPhysicsRecomputeOutcome.FullyValid,
            steps[0], steps[^1], 0);
    }

    public void Dispose()
    {
    }
}

public class StateActRunner
{
    public int ToolId { get; set; }
}

/// <summary>Where each step's physics results are written.</summary>
public class StepPhysicsChannels(ConcurrentDictionary<int, StepBrief> briefs)
{
    public void Write(int stepIndex, ref SubstractionBrief substraction, MillingForceBrief millingForceBrief,
        SeqPhysicsState seqPhysicsState, IMachiningTool tool)
    {
        if (millingForceBrief != null || seqPhysicsState != null)
            briefs[stepIndex] = new StepBrief(stepIndex, millingForceBrief, seqPhysicsState);
    }
}

/// <summary>Reads what <see cref="StepPhysicsChannels"/> holds.</summary>
public class StepPhysicsChannelReader(ConcurrentDictionary<int, StepBrief> briefs)
{
    public bool TryRead(int stepIndex, out StepBrief brief) => briefs.TryGetValue(stepIndex, out brief);
}

/// <summary>The highest tool stress seen per tool; no stress is computed.</summary>
public class ToolStressHighWater
{
    public readonly record struct Mark(int ToolId, double StressRatio);

    /// <summary>The stress mark of a step; none without physics.</summary>
    public static Mark? MarkOf(MachiningStep step, StepPhysicsChannelReader reader) => null;

    public void Observe(ref Mark mark)
    {
    }
}

/// <summary>The luggage database of the played steps; none is written.</summary>
public class MachiningLuggageStore
{
    public string DatabasePath => null;
}
