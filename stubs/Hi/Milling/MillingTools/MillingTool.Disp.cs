// Stand-in for the display engine's part of a machining tool (Hi.Machining.IMachiningTool,
// Hi.Milling.MillingTools.MillingTool): the anchor at the tool and its assembly; nothing is drawn.
using Hi.Disp;
using Hi.Mech;
using Hi.Mech.Topo;

namespace Hi.Machining
{
	public partial interface IMachiningTool : IDisplayee, IGetAnchor
	{
		Asmb GetAsmb();
	}
}

namespace Hi.Milling.MillingTools
{
	public partial class MillingTool
	{
		readonly Anchor toolAnchor = new("Tool");

		public Anchor GetAnchor() => toolAnchor;

		public Asmb GetAsmb() => new(toolAnchor);

		public void Display(Bind bind) { }
	}
}
