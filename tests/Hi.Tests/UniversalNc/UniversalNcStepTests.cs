using Hi.Geom;
using Hi.Numerical;
using Hi.UniversalNc;
using Xunit;

namespace Hi.Tests.UniversalNc;

public class UniversalNcStepTests
{
    [Fact]
    public void CsvRowReadsBackTheStepWithItsFlexValues()
    {
        var step = new UniversalNcStep
        {
            StepIndex = 7, FilePath = "a.nc", Line = "G01 X1", FileIndex = 1, LineIndex = 4,
            WorkTime = TimeSpan.FromSeconds(1.5), StepDuration_s = 0.25, ToolId = 3,
            SpindleDirection = SpindleDirection.CW, Feedrate_mmdmin = 1200, SpindleSpeed_rpm = 3000,
            FlexDictionary = new() { ["AXISA" + XmlKeys.ANGLE] = 90, ["Fx"] = 2.5 },
        };
        var back = new UniversalNcStep();
        back.SetByRowDictionary(step.GetCsvDictionary());

        Assert.Equal(step.ToString(), back.ToString());
        Assert.Equal((1, "G01 X1", 1.5, 0.25, 3, SpindleDirection.CW), (back.FileIndex, back.Line, back.WorkTime.TotalSeconds, back.StepDuration_s, back.ToolId, back.SpindleDirection));
        // 1200 mm/min over 60 s/min gives 20 mm/s.
        Assert.Equal(20, back.Feedrate_mmds, 9);
        Assert.Equal(3000, back.SpindleSpeed_rpm, 9);
        Assert.Equal(Math.PI / 2, back.GetAxisPos("A"), 9);
        Assert.Equal(2.5, back.GetQuantityByKey("Fx"));
        Assert.Equal(7, back.GetQuantityByKey(XmlKeys.StepIndex));
        // The tool temperature is never set, yet 298.15 K (25 °C) comes back.
        Assert.Equal(298.15, back.SeqPhysicsBrief.ToolTemperature_K, 9);
    }

    [Fact]
    public void RowRulesNullCellsPreferredAliasesAndUnreadableFlexValues()
    {
        var step = new UniversalNcStep();
        step.SetByRowDictionary(new()
        {
            [XmlKeys.FILE_NO] = "3", [XmlKeys.FILE_INDEX] = "9", [XmlKeys.LINE_NO] = "5",
            [XmlKeys.ToolNo] = "2", [XmlKeys.TOOL_NO] = "8", [XmlKeys.SpindleDirection] = "sideways",
            [XmlKeys.FILE_PATH] = XmlKeys.NULL, ["note"] = "text",
        });

        // FILE_NO and LINE_NO count from one, so 3 and 5 become indices 2 and 4. ToolNo wins over
        // TOOL_NO.
        Assert.Equal((2, 4, 2, null), (step.FileIndex, step.LineIndex, step.ToolId, step.FilePath));
        Assert.True(double.IsNaN(step.FlexDictionary["note"]));
        // Aliases that lose are not dropped; they stay as flex values.
        Assert.Equal(9, step.FlexDictionary[XmlKeys.FILE_INDEX]);
        Assert.Equal(8, step.FlexDictionary[XmlKeys.TOOL_NO]);
        // An unreadable spindle direction is not kept as a flex value.
        Assert.False(step.FlexDictionary.ContainsKey(XmlKeys.SpindleDirection));
        Assert.True(double.IsNaN(step.GetQuantityByKey("absent")));

        // The lowercase lineIndex is zero-based and is taken as it stands.
        step.SetByRowDictionary(new() { [XmlKeys.lineIndex] = "6" });
        Assert.Equal(6, step.LineIndex);
    }
}
