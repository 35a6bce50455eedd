using Hi.Machining;

namespace Hi.MachiningSteps
{
    /// <summary>The members of a machining step that the milling-force training reads.</summary>
    public partial class MachiningStep
    {
        private IMachiningTool machiningTool;

        /// <summary>The tool of the step: the one given, else the host's tool of the step's tool id.</summary>
        public IMachiningTool MachiningTool
        {
            get => machiningTool ?? (Host?.MachiningToolHouse is { } toolHouse ? MachineMotionStep?.GetMachiningTool(toolHouse) : null);
            set => machiningTool = value;
        }

        /// <summary>Ratio of the measured spindle speed under load to the commanded speed; 1 when the spindle keeps the command.</summary>
        public double SpindleForceSpeedRatio { get; set; } = 1;
    }
}
