// Stand-in for the display engine's part of the workpiece (Hi.NcMech.Workpieces.Workpiece): its
// assembly (the program zero) and the colour rule of a geometry difference, which the geometry
// engine stand-in never computes.
using Hi.Coloring;
using Hi.Mech;
using Hi.Mech.Topo;

namespace Hi.NcMech.Workpieces
{
	public partial class Workpiece
	{
		public Asmb Asmb => new(ProgramZeroAnchor);

		/// <summary>The range of the last geometry difference; null when there is none.</summary>
		public RangeColorRule DiffRangeColorRule { get; set; }

		public bool HasDiff => DiffRangeColorRule != null;

		/// <summary>The workpiece's drawn items; the geometry is not drawn here.</summary>
		public List<IAnchoredDisplayee> GetAnchoredDisplayeeList() => [];
	}
}
