namespace Hi.MachiningSteps
{
    /// <summary>Receives the results of a machining run as they are produced.</summary>
    public interface IMachiningResultSink
    {
        void AddClStripPos(in ClStripPosRecord pos);
        void AddMachiningStep(MachiningStepRecord step);
        void AddStepBrief(StepBrief brief);
        void AddSyntaxPiece(SyntaxPieceRecord piece);
    }
}
