// Stand-in for the cube-tree engine's meshed-geometry file as a workpiece's raw geometry
// (Hi.Cbtr.CubeTreeFile): it names the .wct file and checks its head on load; no geometry is read.
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Cbtr;

public partial class CubeTreeFile : IMakeXmlSource
{
    public static string XName => nameof(CubeTreeFile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new CubeTreeFile(c, d));
    }

    public CubeTreeFile() { }

    public CubeTreeFile(XElement src, string baseDirectory)
    {
        SourceFile = src.Element(nameof(SourceFile))?.Value;
        BaseDirectory = baseDirectory;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(SourceFile), SourceFile));

    /// <summary>The folder a relative <see cref="SourceFile"/> is taken from.</summary>
    public string BaseDirectory { get; set; }

    public string SourceFile { get; set; }

    /// <summary>Loads the file; one that is not a meshed-geometry file is refused.</summary>
    public void LoadByFile()
    {
        var path = Path.Combine(BaseDirectory ?? "", SourceFile ?? "");
        if (CheckHead(path) != CubeTreeFileHeadCheck.Valid)
            throw new InvalidDataException($"Not a meshed-geometry file: {path}");
    }
}
