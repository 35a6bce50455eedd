using Hi.Common.XmlUtils;

namespace Hi.Machining;

/// <summary>A tool of the tool house.</summary>
public partial interface IMachiningTool : IGetFluteNum, IMakeXmlSource
{
    ICutter Cutter { get; }

    /// <summary>The tool number the tool house keeps it under.</summary>
    int ToolIndex { get; set; }
}
