using System.Xml.Linq;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Geom;

/// <summary>
/// A mesh read from an STL file. <see cref="SourceFile"/> is relative to the project directory,
/// or absolute; the mesh is read on first use and kept until the file is loaded again.
/// </summary>
public class StlFile : IStlSource
{
    public static string XName => nameof(StlFile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new StlFile(c, d));
    }

    public StlFile() { }

    public StlFile(XElement src, string baseDirectory)
    {
        SourceFile = src.Element(nameof(SourceFile))?.Value;
        BaseDirectory = baseDirectory;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Text(nameof(SourceFile), SourceFile));

    public string SourceFile { get; set; }

    /// <summary>The directory <see cref="SourceFile"/> is taken relative to.</summary>
    string BaseDirectory { get; set; }

    Stl stl;

    public Stl GetStl()
    {
        if (stl == null && !string.IsNullOrEmpty(SourceFile))
            LoadStlByFile(BaseDirectory);
        return stl;
    }

    /// <summary>Reads <see cref="SourceFile"/> anew, relative to <paramref name="baseDirectory"/>.</summary>
    public void LoadStlByFile(string baseDirectory)
    {
        BaseDirectory = baseDirectory;
        stl = Stl.ReadFile(PathPolicy.Current.Resolve(baseDirectory, SourceFile, PathAccess.Read));
    }
}
