// Stand-in for the display engine's anchored items (Hi.Mech.Topo: IGetAnchor, IAnchoredDisplayee,
// AnchoredDisplayee, AnchorFuncSource, IGetTopoIndex): an item drawn at an anchor is drawn as it
// is, since no placement between anchors is computed.
using Hi.Disp;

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
}
