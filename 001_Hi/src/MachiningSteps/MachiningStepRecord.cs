using Hi.NcParsers;

namespace Hi.MachiningSteps
{
    /// <summary>The stored form of one finished machining step.</summary>
    public sealed class MachiningStepRecord
    {
        public MachiningStepRecord(int stepIndex, SentenceSnapshot sentence, MachineMotionStep motion, ref SubstractionBrief substractionBrief,
            MachiningStep.CollidedKeyPair[] collidedKeyPairs, StepActualTime actualTime)
        {
            StepIndex = stepIndex;
            Sentence = sentence;
            Motion = motion;
            SubstractionBrief = substractionBrief;
            CollidedKeyPairs = collidedKeyPairs;
            ActualTime = actualTime;
        }

        public int StepIndex { get; }
        /// <summary>The sentence the step came from; null when unknown.</summary>
        public SentenceSnapshot Sentence { get; }
        public MachineMotionStep Motion { get; }
        public SubstractionBrief SubstractionBrief { get; }
        /// <summary>Null when nothing collided.</summary>
        public MachiningStep.CollidedKeyPair[] CollidedKeyPairs { get; }
        /// <summary>Null when no time was measured.</summary>
        public StepActualTime ActualTime { get; }
    }
}
