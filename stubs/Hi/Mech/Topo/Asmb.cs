// Stand-in for the display engine's kinematic assembly (Hi.Mech.Topo: Asmb, IGetAnchor,
// IAnchoredDisplayee, AnchoredDisplayee, AnchorFuncSource, IGetTopoIndex): an assembly is an
// anchor with the assemblies under it; drawing and bounding hand each anchored item on as it is,
// and no placement between anchors is computed (every matrix is the identity).
using Hi.Disp;
using Hi.Geom;

namespace Hi.Mech.Topo
{
	public interface IGetAnchor
	{
		Anchor GetAnchor();
	}

	/// <summary>A drawable item placed at an anchor.</summary>
	public interface IAnchoredDisplayee : IDisplayee, IGetAnchor
	{
	}

	/// <summary>The display engine's pick index of a topology item; nothing here reads it.</summary>
	public interface IGetTopoIndex
	{
	}

	public class AnchorFuncSource(Func<Anchor> getAnchor) : IGetAnchor
	{
		public Anchor GetAnchor() => getAnchor?.Invoke();
	}

	public class AnchoredDisplayee(IGetAnchor anchorSource, IDisplayee displayee) : IAnchoredDisplayee
	{
		public IDisplayee Displayee { get; } = displayee;

		public Anchor GetAnchor() => anchorSource?.GetAnchor();

		public void Display(Bind bind) => Displayee?.Display(bind);
	}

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

		/// <summary>The placement of <paramref name="anchor"/> seen from <paramref name="viewAnchor"/>.</summary>
		public mat4d_t GetMat4d(Anchor anchor, Anchor viewAnchor) => mat4d_t.Idt;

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
