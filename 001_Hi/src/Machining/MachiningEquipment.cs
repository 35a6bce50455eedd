using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Workpieces;

namespace Hi.Machining;

/// <summary>
/// The machine's setup as data: fixture, workpiece, tool house, the tool in the spindle and the
/// spindle's capability. What the machine's kinematics compute from it is the engine's part.
/// </summary>
public partial class MachiningEquipment : IMakeXmlSource
{
    public static string XName => nameof(MachiningEquipment);

    /// <summary>Registers the equipment and every part it can hold.</summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        Fixture.Reg(factory);
        Workpiece.Reg(factory);
        MachiningToolHouse.Reg(factory);
        SpindleCapability.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MachiningEquipment(c, d));
    }

    public MachiningEquipment() { }

    public MachiningEquipment(XElement src, string baseDirectory)
    {
        Fixture = ModelXml.Child(src, nameof(Fixture), baseDirectory, Fixture);
        Workpiece = ModelXml.Child(src, nameof(Workpiece), baseDirectory, Workpiece);
        MachiningToolHouse = ModelXml.Child(src, nameof(MachiningToolHouse), baseDirectory, MachiningToolHouse);
        SpindleCapability = ModelXml.FileOrChild<SpindleCapability>(src, nameof(SpindleCapability), baseDirectory, out var file);
        SpindleCapabilityFile = file;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Child(nameof(Fixture), Fixture, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(Workpiece), Workpiece, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(MachiningToolHouse), MachiningToolHouse, baseDirectory, relFile, exhibitionOnly),
            ModelXml.FileOrChild(nameof(SpindleCapability), SpindleCapability, SpindleCapabilityFile, baseDirectory, relFile, exhibitionOnly));

    public Fixture Fixture { get; set; }
    public Workpiece Workpiece { get; set; }
    public MachiningToolHouse MachiningToolHouse { get; set; } = [];

    /// <summary>The tool in the spindle; null when none is mounted. Not kept in the file.</summary>
    public IMachiningTool MachiningTool { get; set; }

    /// <summary>Null when the machine's spindle capability is not given.</summary>
    public SpindleCapability SpindleCapability { get; set; }
    /// <summary>The file <see cref="SpindleCapability"/> was loaded from, relative to the project directory.</summary>
    public string SpindleCapabilityFile { get; set; }
}
