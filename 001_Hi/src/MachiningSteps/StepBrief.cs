using Hi.MillingForces;
using Hi.Physics;

namespace Hi.MachiningSteps
{
    /// <summary>The pre-computed brief of a finished step.</summary>
    public sealed class StepBrief
    {
        public StepBrief(int stepIndex, MillingForceBrief millingForceBrief, SeqPhysicsState seqPhysicsState)
        {
            StepIndex = stepIndex;
            MillingForceBrief = millingForceBrief;
            SeqPhysicsState = seqPhysicsState;
        }

        public int StepIndex { get; }
        /// <summary>Null when the step has no milling force brief.</summary>
        public MillingForceBrief MillingForceBrief { get; }
        public SeqPhysicsState SeqPhysicsState { get; }
    }
}
