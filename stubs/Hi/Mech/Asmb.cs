// Stand-in for the machining engine's kinematic assembly (Hi.Mech.Asmb): it has no chain of parts,
// so every frame coincides with every other.
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.Mech;

public class Asmb
{
    /// <summary>The matrix from frame <paramref name="from"/> to frame <paramref name="to"/>; the identity here.</summary>
    public mat4d_t GetMat4d(Anchor from, Anchor to) => mat4d_t.Idt;
}
