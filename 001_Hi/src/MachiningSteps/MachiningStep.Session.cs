using Hi.MachiningProcs;
using Hi.MillingForces;
using Hi.NcParsers;
using Hi.Physics;

namespace Hi.MachiningSteps
{
    /// <summary>The members of a machining step that the session, its results and the training read.</summary>
    public partial class MachiningStep
    {
        private SubstractionBrief substractionBrief;

        public MachiningStep(LocalProjectService host, int stepIndex, SentenceSnapshot sentence, MachineMotionStep motion,
            ref SubstractionBrief substractionBrief, CollidedKeyPair[] collidedKeyPairs)
        {
            Host = host;
            StepIndex = stepIndex;
            Sentence = sentence;
            MachineMotionStep = motion;
            this.substractionBrief = substractionBrief;
            CollidedKeyPairs = collidedKeyPairs;
        }

        /// <summary>The service the step was played in.</summary>
        public LocalProjectService Host { get; }

        public int StepIndex { get; }

        /// <summary>The sentence the step came from; null when unknown.</summary>
        public SentenceSnapshot Sentence { get; }

        public MachineMotionStep MachineMotionStep { get; }

        public SubstractionBrief SubstractionBrief => substractionBrief;

        /// <summary>Null when nothing collided.</summary>
        public CollidedKeyPair[] CollidedKeyPairs { get; }

        /// <summary>The measured time of the step; null when none was measured.</summary>
        public StepActualTime ActualTime { get; set; }

        /// <summary>The measured begin of the step; null when none was measured.</summary>
        public TimeSpan? ActualTimecode => ActualTime?.Begin;

        [Present(nameof(ToolId))]
        public int ToolId => MachineMotionStep?.ToolId ?? 0;

        [Present(nameof(IsTouched))]
        public bool IsTouched => substractionBrief.IsTouched;

        [Present(nameof(IsRapid))]
        public bool IsRapid => MachineMotionStep?.IsRapid ?? false;

        /// <summary>The machining time of the step.</summary>
        public TimeSpan StepDuration => MachineMotionStep == null ? TimeSpan.Zero : MachineMotionStep.EndTimecode - MachineMotionStep.BeginTimecode;

        [Present(nameof(StepDuration_s), unit: Hi.Geom.UnitUtils.PhysicsUnit.Second, format: "F3")]
        public double StepDuration_s => StepDuration.TotalSeconds;

        [Present(nameof(Feedrate_mmdmin), unit: Hi.Geom.UnitUtils.PhysicsUnit.MillimeterPerMinute, format: "F1")]
        public double Feedrate_mmdmin => MachineMotionStep?.Feedrate_mmdmin ?? double.NaN;

        [Present(nameof(SpindleSpeed_rpm), unit: Hi.Geom.UnitUtils.PhysicsUnit.Rpm, format: "F0")]
        public double SpindleSpeed_rpm => MachineMotionStep?.SpindleSpeed_rpm ?? double.NaN;

        [Present(nameof(Distance_mm), unit: Hi.Geom.UnitUtils.PhysicsUnit.Millimeter, format: "F3")]
        public double Distance_mm => MachineMotionStep?.Distance_mm ?? double.NaN;

        /// <summary>The stored form of the step.</summary>
        public MachiningStepRecord ToRecord()
        {
            var brief = substractionBrief;
            return new MachiningStepRecord(StepIndex, Sentence, MachineMotionStep, ref brief, CollidedKeyPairs, ActualTime);
        }

        /// <summary>
        /// Keeps the briefs of a replayed step reachable while its physics channels are written; the
        /// returned pin ends that when disposed.
        /// </summary>
        public static StepBriefPin PinBriefs(int stepIndex, MillingForceBrief millingForceBrief, SeqPhysicsState seqPhysicsState)
            => new(stepIndex, millingForceBrief, seqPhysicsState);
    }

    /// <summary>Holds a step's briefs for the time of a channel write.</summary>
    public readonly record struct StepBriefPin(int StepIndex, MillingForceBrief MillingForceBrief, SeqPhysicsState SeqPhysicsState) : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
