using System.Globalization;
using System.Xml;
using Hi.Common.FileLines;
using Hi.Geom;
using Hi.Numerical;

namespace Hi.NcStepUtils;

public static class NcStepUtil
{
    /// <summary>
    /// The step's general columns, in the names and text forms a step row is read back by
    /// (<see cref="XmlKeys.NULL"/> for an absent text).
    /// </summary>
    public static Dictionary<string, string> GetGeneralCsvDictionary(INcStep0 step)
    {
        var dic = new Dictionary<string, string>
        {
            [XmlKeys.StepIndex] = XmlConvert.ToString(step.StepIndex),
            [XmlKeys.WorkTime] = XmlConvert.ToString(step.WorkTime.TotalSeconds),
            [XmlKeys.STEP_DURATION_S] = XmlConvert.ToString(step.StepDuration_s),
            [XmlKeys.ToolNo] = XmlConvert.ToString(step.ToolId),
        };
        if (step is IFileLineIndex index)
        {
            dic[XmlKeys.FILE_INDEX] = XmlConvert.ToString(index.FileIndex);
            dic[XmlKeys.LINE_INDEX] = XmlConvert.ToString(index.LineIndex);
        }
        if (step is IFileLine line)
        {
            dic[XmlKeys.FILE_PATH] = line.FilePath ?? XmlKeys.NULL;
            dic[XmlKeys.LINE] = line.Line ?? XmlKeys.NULL;
        }
        if (step is IGetFeedrate feedrate)
            dic[XmlKeys.Feedrate_mmdmin] = XmlConvert.ToString(MathUtil.Convert_mmds_To_mmdmin(feedrate.GetFeedrate_mmds()));
        if (step is IGetSpindleSpeed spindle)
        {
            dic[XmlKeys.SpindleSpeed_rpm] = XmlConvert.ToString(MathUtil.Convert_radds_To_rpm(spindle.GetSpindleSpeed_radds()));
            dic[XmlKeys.SpindleDirection] = spindle.GetSpindleDirection().ToString();
        }
        return dic;
    }

    /// <summary>A numeric general column of the step by its name; NaN for any other key.</summary>
    public static double GetGeneralQuantityByKey(INcStep0 step, string key)
        => key != null && GetGeneralCsvDictionary(step).TryGetValue(key, out var text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : double.NaN;
}
