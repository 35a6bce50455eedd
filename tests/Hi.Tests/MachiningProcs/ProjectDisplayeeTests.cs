using System.Collections;
using Hi.Disp;
using Hi.MachiningProcs;
using Xunit;

namespace Hi.Tests.MachiningProcs;

public class ProjectDisplayeeTests
{
    [Fact]
    public void FlagsEchoOnlyANewArrayAndTheDrawingFollowsTheProject()
    {
        var echoed = new List<BitArray>();
        var initial = new BitArray(9) { [(int)RenderingFlag.Workpiece] = true };
        MachiningProject project = null;
        var displayee = new DynamicMachiningProjectDisplayee(() => project, initial, echoed.Add);

        Assert.Empty(echoed);
        displayee.RenderingFlagBitArray = initial;
        Assert.Empty(echoed);
        var copy = new BitArray(initial);
        displayee.RenderingFlagBitArray = copy;
        Assert.Same(copy, Assert.Single(echoed));

        // The project is read on every call: none, then one with a pending strip refresh.
        var bind = new Bind();
        displayee.Display(bind);
        project = new MachiningProject();
        project.ClStrip.CallRefreshDrawing = true;
        displayee.Display(bind);
        Assert.False(project.ClStrip.CallRefreshDrawing);
        Assert.Equal(0, bind.ModelMatStack.Depth);

        var defaults = new MachiningProjectDisplayee(() => project).RenderingFlagBitArray;
        Assert.True(defaults[(int)RenderingFlag.DimensionBarMm] && defaults[(int)RenderingFlag.Workpiece]);
    }
}
