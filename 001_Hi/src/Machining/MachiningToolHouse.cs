using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Milling.MillingTools;

namespace Hi.Machining;

/// <summary>The tools of a machine by tool number.</summary>
public class MachiningToolHouse : Dictionary<int, IMachiningTool>, IMakeXmlSource
{
    public static string XName => nameof(MachiningToolHouse);

    const string ToolElement = "Tool";
    const string IdAttribute = "Id";

    /// <summary>Registers the tool house and every tool part it can hold.</summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        MillingTool.Reg(factory);
        FreeformRemover.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MachiningToolHouse(c, d));
    }

    public MachiningToolHouse() { }

    public MachiningToolHouse(XElement src, string baseDirectory)
    {
        foreach (var e in src.Elements(ToolElement))
            this[XmlConvert.ToInt32(e.Attribute(IdAttribute).Value)] = ModelXml.Child<IMachiningTool>(e, baseDirectory);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, this.OrderBy(x => x.Key).Select(x => new XElement(ToolElement,
            new XAttribute(IdAttribute, x.Key),
            x.Value?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));

    /// <summary>Putting a tool under a number also sets the tool's <see cref="IMachiningTool.ToolIndex"/>.</summary>
    public new IMachiningTool this[int toolId]
    {
        get => base[toolId];
        set
        {
            base[toolId] = value;
            if (value != null)
                value.ToolIndex = toolId;
        }
    }
}
