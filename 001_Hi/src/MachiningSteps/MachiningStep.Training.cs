using Hi.Machining;

namespace Hi.MachiningSteps
{
    /// <summary>The members of a machining step that the milling-force training reads.</summary>
    public partial class MachiningStep
    {
        /// <summary>The tool of the step; set by whoever plays the step from its tool house.</summary>
        public IMachiningTool MachiningTool { get; set; }

        /// <summary>Ratio of the measured spindle speed under load to the commanded speed; 1 when the spindle keeps the command.</summary>
        public double SpindleForceSpeedRatio { get; set; } = 1;
    }
}
