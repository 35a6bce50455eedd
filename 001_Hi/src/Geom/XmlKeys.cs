namespace Hi.Geom;

/// <summary>Column names of step rows (CSV and step dictionaries).</summary>
public static class XmlKeys
{
    /// <summary>Prefix of an axis position column; <see cref="ANGLE"/> follows the axis of an angle in degrees.</summary>
    public const string AXIS = "AXIS";
    public const string ANGLE = "ANGLE";
    /// <summary>The text of an empty cell.</summary>
    public const string NULL = "NULL";

    public const string StepIndex = "StepIndex";
    public const string FILE_PATH = "FILE_PATH";
    public const string LINE = "LINE";
    public const string FILE_NO = "FILE_NO";
    public const string FILE_INDEX = "FILE_INDEX";
    public const string fileIndex = "fileIndex";
    public const string LINE_NO = "LINE_NO";
    public const string LINE_INDEX = "LINE_INDEX";
    public const string lineIndex = "lineIndex";
    public const string WorkTime = "WorkTime";
    public const string STEP_DURATION_S = "STEP_DURATION_S";
    public const string ToolNo = "ToolNo";
    public const string TOOL_NO = "TOOL_NO";
    public const string SpindleDirection = "SpindleDirection";
    public const string Feedrate_mmdmin = "Feedrate_mmdmin";
    public const string feedrate_mmdmin = "feedrate_mmdmin";
    public const string SpindleSpeed_rpm = "SpindleSpeed_rpm";
    public const string spindleSpeed_rpm = "spindleSpeed_rpm";
}
