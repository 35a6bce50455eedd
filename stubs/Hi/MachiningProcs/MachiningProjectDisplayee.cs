// Stand-in for the display engine's drawing of a machining project
// (Hi.MachiningProcs.MachiningProjectDisplayee): it reads the project through its getter and keeps
// the rendering flags and the coordinate entries shown; nothing is drawn.
using System.Collections;
using Hi.Disp;
using Hi.Mech.Topo;
using Hi.Numerical;

namespace Hi.MachiningProcs
{
	public class MachiningProjectDisplayee : IDisplayee
	{
		static readonly Anchor RootAnchor = new(nameof(MachiningProjectDisplayee));

		readonly Func<MachiningProject> machiningProjectHost;

		public MachiningProjectDisplayee(Func<MachiningProject> machiningProjectHost)
		{
			this.machiningProjectHost = machiningProjectHost;
		}

		public MachiningProject MachiningProject => machiningProjectHost?.Invoke();

		/// <summary>Indexed by <see cref="RenderingFlag"/>; the dimension bar and the workpiece are on at first.</summary>
		public BitArray RenderingFlagBitArray { get; set; } = new(Enum.GetValues<RenderingFlag>().Length)
		{
			[(int)RenderingFlag.DimensionBarMm] = true,
			[(int)RenderingFlag.Workpiece] = true
		};

		public IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee { get; } = new();

		public HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee { get; } = new();

		public Anchor GetAnchor() => GetAnchor(MachiningProject, RenderingFlagBitArray);

		/// <summary>The frame the project is drawn in; one root frame here.</summary>
		public static Anchor GetAnchor(MachiningProject machiningProject, BitArray renderingFlagBitArray) => RootAnchor;

		public void Display(Bind bind) { }
	}
}
