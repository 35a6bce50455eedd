using Xunit;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.RalroTraKits.Cloud;

namespace Hi.Tests.RalroTraKits;

public class AptCutterShapesTests
{
    static MillingTool Tool(double diameter_mm)
        => new() { Cutter = new MillingCutter { ShaperProfile = new AptProfile(new GeneralApt { Diameter_mm = diameter_mm }) } };

    [Fact]
    public void ShapesOfAProjectAreTheMountedToolThenTheHouseByToolNumber()
    {
        var project = new MachiningProject();
        project.MachiningEquipment.MachiningTool = Tool(6);
        var house = project.MachiningToolHouse;
        house[2] = Tool(8);
        house[1] = Tool(10);
        house[3] = new MillingTool { Cutter = new FreeformRemover() };
        house[4] = Tool(0);

        var shapes = AptCutterShapes.Of(project);

        Assert.Equal([6d, 10d, 8d], shapes.Select(a => a.Diameter_mm));
        // Each shape is a copy: changing it leaves the tool's own parameters alone.
        shapes[1].Diameter_mm = 99;
        Assert.Equal(10, ((MillingCutter)house[1].Cutter).GetGeneralApt().Diameter_mm);
    }
}
