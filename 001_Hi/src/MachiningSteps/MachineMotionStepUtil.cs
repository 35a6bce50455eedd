using Hi.Machining;

namespace Hi.MachiningSteps;

public static class MachineMotionStepUtil
{
    /// <summary>The tool of the motion in <paramref name="toolHouse"/>; null when the house has none under its id.</summary>
    public static IMachiningTool GetMachiningTool(this MachineMotionStep motion, MachiningToolHouse toolHouse)
        => toolHouse != null && motion != null && toolHouse.TryGetValue(motion.ToolId, out var tool) ? tool : null;
}
