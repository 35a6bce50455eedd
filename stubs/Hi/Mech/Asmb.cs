// Stand-in for the kinematic assembly (Hi.Mech.Asmb): an anchor with the assemblies under it;
// drawing and bounding hand each anchored item on as it is, and no placement between anchors is
// computed (every matrix is the identity).
using Hi.Disp;
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.Mech
{
	public class Asmb(Anchor anchor, params Asmb[] children)
	{
		public Anchor Anchor { get; } = anchor;

		public List<Asmb> Children { get; } = [.. children.Where(c => c != null)];

		public IEnumerable<Anchor> GetDescendantAnchors(bool includeSelf)
		{
			if (includeSelf && Anchor != null)
				yield return Anchor;
			foreach (var child in Children)
				foreach (var a in child.GetDescendantAnchors(true))
					yield return a;
		}

		/// <summary>The matrix from frame <paramref name="from"/> to frame <paramref name="to"/>; the identity here.</summary>
		public mat4d_t GetMat4d(Anchor from, Anchor to) => mat4d_t.Idt;

		public void Display(Bind bind, Anchor viewAnchor, params IAnchoredDisplayee[] displayees)
		{
			foreach (var d in displayees)
				d?.Display(bind);
		}

		public void ExpandToBox3d(Box3d dst, Anchor viewAnchor, params IAnchoredDisplayee[] displayees)
		{
			foreach (var d in displayees)
				((d as AnchoredDisplayee)?.Displayee as IExpandToBox3d ?? d as IExpandToBox3d)?.ExpandToBox3d(dst);
		}
	}
}
