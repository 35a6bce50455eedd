using System.Globalization;
using System.Text;

namespace Hi.Geom;

/// <summary>A triangle mesh as read from an STL file (ASCII or binary).</summary>
public class Stl : IGetStl
{
    public List<Tri3d> Tris { get; set; } = [];

    public Stl GetStl() => this;

    /// <summary>Reads an ASCII or a binary STL file.</summary>
    public static Stl ReadFile(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        return IsBinary(data) ? ReadBinary(data) : ReadAscii(Encoding.ASCII.GetString(data));
    }

    /// <summary>
    /// A binary file is 84 header bytes plus 50 bytes per triangle. An ASCII file begins with
    /// "solid"; some binary headers do too, so the size rule is tried first.
    /// </summary>
    static bool IsBinary(byte[] data)
    {
        if (data.Length >= 84)
        {
            uint n = BitConverter.ToUInt32(data, 80);
            if (84 + 50L * n == data.Length)
                return true;
        }
        return !Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 5)).Equals("solid", StringComparison.OrdinalIgnoreCase);
    }

    static Stl ReadBinary(byte[] data)
    {
        var stl = new Stl();
        uint n = BitConverter.ToUInt32(data, 80);
        for (int i = 0; i < n; i++)
        {
            // Each record is a normal, three vertices (three floats each) and two attribute bytes.
            int o = 84 + 50 * i + 12;
            stl.Tris.Add(new Tri3d(ReadVec(data, o), ReadVec(data, o + 12), ReadVec(data, o + 24)));
        }
        return stl;
    }

    static Vec3d ReadVec(byte[] data, int o)
        => new(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8));

    static Stl ReadAscii(string text)
    {
        var stl = new Stl();
        var vertices = new List<Vec3d>(3);
        foreach (var raw in text.Split('\n'))
        {
            var parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4 && parts[0].Equals("vertex", StringComparison.OrdinalIgnoreCase))
            {
                vertices.Add(new Vec3d(
                    double.Parse(parts[1], CultureInfo.InvariantCulture),
                    double.Parse(parts[2], CultureInfo.InvariantCulture),
                    double.Parse(parts[3], CultureInfo.InvariantCulture)));
                if (vertices.Count == 3)
                {
                    stl.Tris.Add(new Tri3d(vertices[0], vertices[1], vertices[2]));
                    vertices.Clear();
                }
            }
            else if (parts.Length > 0 && parts[0].Equals("endloop", StringComparison.OrdinalIgnoreCase))
            {
                vertices.Clear();
            }
        }
        return stl;
    }
}
