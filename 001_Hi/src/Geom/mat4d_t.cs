using System.Runtime.CompilerServices;

namespace Hi.Geom;

/// <summary>
/// A 4x4 matrix of doubles, 128 bytes, row by row. Points are row vectors, so the translation is
/// in row 3.
/// </summary>
[InlineArray(16)]
public struct mat4d_t
{
    double e0;

    /// <summary>The identity.</summary>
    public static mat4d_t Idt
    {
        get
        {
            var m = new mat4d_t();
            m[0, 0] = m[1, 1] = m[2, 2] = m[3, 3] = 1;
            return m;
        }
    }

    /// <summary>A translation by <paramref name="translation"/>.</summary>
    public mat4d_t(vec3d_t translation)
    {
        this = Idt;
        this[3, 0] = translation.x;
        this[3, 1] = translation.y;
        this[3, 2] = translation.z;
    }

    public double this[int row, int col]
    {
        readonly get => this[row * 4 + col];
        set => this[row * 4 + col] = value;
    }
}
