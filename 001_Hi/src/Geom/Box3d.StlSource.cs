using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Geom;

/// <summary>A box as a geometry source (for example a raw stock): its mesh and its XML.</summary>
public partial class Box3d : IStlSource
{
    public static string XName => nameof(Box3d);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new Box3d(c, d));
    }

    public Box3d(XElement src, string baseDirectory) : this()
    {
        Min = ModelXml.Vec(src, nameof(Min), Min);
        Max = ModelXml.Vec(src, nameof(Max), Max);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Vec(nameof(Min), Min), ModelXml.Vec(nameof(Max), Max));

    /// <summary>The twelve triangles of the six faces, facing outward; an empty box gives null.</summary>
    public Stl GetStl()
    {
        if (!(Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z))
            return null;
        // Corner i takes Max on axis k when bit k of i is set.
        Vec3d P(int i) => new((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
        // Each face as four corners counter-clockwise seen from outside.
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        var stl = new Stl();
        foreach (var f in faces)
        {
            stl.Tris.Add(new Tri3d(P(f[0]), P(f[1]), P(f[2])));
            stl.Tris.Add(new Tri3d(P(f[0]), P(f[2]), P(f[3])));
        }
        return stl;
    }
}
