/*
 * Draws a machining project that is fetched again through a delegate on every access, so the view
 * follows whatever project the host returns at that moment. A bit array indexed by RenderingFlag
 * values chooses what is shown, and assigning a new array passes it to an optional callback.
 * Display first refreshes the cutter-location strip drawing when the workpiece is shown without
 * the strip. It then stacks the dimension and colour scale bars upward and hands the equipment
 * assembly a list of anchored displayees built from the flags. ExpandToBox3d uses the same anchor
 * and list, so the bounds match what Display draws.
 */
using Hi.Coloring;
using Hi.Common;
using Hi.Disp;
using Hi.Geom;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Misc;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Workpieces;
using System.Collections;

namespace Hi.MachiningProcs
{
	public class DynamicMachiningProjectDisplayee : IDisplayee, IExpandToBox3d, IGetAnchor, IGetTopoIndex
	{
		/// <summary>
		/// Invoked on each read of MachiningProject; the displayee keeps no project of its own.
		/// </summary>
		Func<MachiningProject?>? machiningProjectHost;
		Action<BitArray>? setRenderingFlagFunc;

		public MachiningProject? MachiningProject => machiningProjectHost?.Invoke();

		public BitArray RenderingFlagBitArray
		{
			get => renderingFlagBitArray;
			set
			{
				// BitArray does not override Equals, so only re-assigning the same instance is
				// skipped; an equal copy still reaches the callback.
				if (renderingFlagBitArray.Equals(value))
					return;
				renderingFlagBitArray = value;
				setRenderingFlagFunc?.Invoke(value);
			}
		}
		/// <summary>
		/// By default only the millimetre dimension bar and the workpiece are shown; the array is
		/// sized from the RenderingFlag enum.
		/// </summary>
		BitArray renderingFlagBitArray =
			new(EnumUtil.GetEnumBitArrayCap<RenderingFlag>())
			{
				[(int)RenderingFlag.DimensionBarMm] = true,
				[(int)RenderingFlag.Workpiece] = true
			};

		public DynamicMachiningProjectDisplayee(
			Func<MachiningProject?> machiningProjectHost,
			BitArray renderingFlagBitArray,
			Action<BitArray> setRenderingFlagFunc)
			: this(machiningProjectHost)
		{
			// The flags are set before the callback is stored, so construction never invokes
			// setRenderingFlagFunc.
			this.RenderingFlagBitArray = renderingFlagBitArray;
			this.setRenderingFlagFunc = setRenderingFlagFunc;
		}
		public DynamicMachiningProjectDisplayee(Func<MachiningProject?> machiningProjectHost)
		{
			this.machiningProjectHost = machiningProjectHost;
		}

		public Anchor GetAnchor() =>
			MachiningProjectDisplayee.GetAnchor(MachiningProject, RenderingFlagBitArray);

		public void Display(Bind bind)
		{
			// When the workpiece is shown without the strip itself, a pending strip redraw is
			// still carried out here.
			if (RenderingFlagBitArray[(int)RenderingFlag.Workpiece] &&
				!RenderingFlagBitArray[(int)RenderingFlag.ClStrip]) {
				if (MachiningProject?.ClStrip.CallRefreshDrawing ?? false)
					MachiningProject?.ClStrip.RefreshDrawingInRendering(false);
			}

			bind.PushCoveringPixelMode();
			// Height at which the next bar is placed; each drawn bar adds its OffsetH. For
			// example, with the dimension bar and the diff bar both on, the diff bar is shifted up
			// by DimensionBar.OffsetH.
			double barOffsetH = 0;
			if (RenderingFlagBitArray[(int)RenderingFlag.DimensionBarMm]) {
				bind.ModelMatStack.Push();
				bind.ModelMatStack.Trans(0, barOffsetH, 0);
				Flag.DimensionBar.Display(bind, Resources.Mm);
				bind.ModelMatStack.Pop();
				barOffsetH += Flag.DimensionBar.OffsetH;
			}
			if (RenderingFlagBitArray[(int)RenderingFlag.SelectedDictionaryColorBar]) {
				// This bar is drawn only when the selected colour guide yields a RangeColorRule;
				// otherwise nothing is added and the offset stays unchanged.
				if (MachiningProject?.MillingGuide?.DictionaryColorGuide
					?.SelectedColorGuide is IGetRangeColorRule g) {
					if (g.GetRangeColorRule() is RangeColorRule colorRule) {
						bind.ModelMatStack.Push();
						bind.ModelMatStack.Trans(0, barOffsetH, 0);
						Flag.ColorScaleBar.Display(
							bind: bind,
							floor: colorRule.Floor,
							ceiling: colorRule.Ceiling,
							getRGB: colorRule.GetRgb,
							mmStr: Resources.Mm,
							suffix: Resources.Prev);
						bind.ModelMatStack.Pop();
						barOffsetH += Flag.ColorScaleBar.OffsetH;
					}
				}
			}

			// The workpiece diff scale is not gated by any flag and appears whenever the workpiece
			// has diff data.
			if (MachiningProject?.Workpiece?.HasDiff ?? false) {
				bind.ModelMatStack.Push();
				bind.ModelMatStack.Trans(0, barOffsetH, 0);
				var range = MachiningProject.Workpiece.DiffRangeColorRule;
				Flag.ColorScaleBar.Display(
					bind: bind,
					floor: range.Floor,
					ceiling: range.Ceiling,
					getRGB: range.GetRgb,
					mmStr: Resources.Mm,
					suffix: Resources.Prev);
				bind.ModelMatStack.Pop();
				barOffsetH += Flag.ColorScaleBar.OffsetH;
			}

			bind.ModelMatStack.Pop();

			// The whole scene is drawn relative to GetAnchor, and only the displayees picked by
			// the flags are passed in.
			MachiningProject?.MachiningEquipment?.GetAsmb()?
				.Display(
					bind,
					GetAnchor(),
					GetAnchoredDisplayeeList(MachiningProject, RenderingFlagBitArray).ToArray());
		}

		public void ExpandToBox3d(Box3d dst) =>
			MachiningProject?.MachiningEquipment?.GetAsmb()?
				.ExpandToBox3d(
					dst,
					GetAnchor(),
					GetAnchoredDisplayeeList(MachiningProject, RenderingFlagBitArray).ToArray());

		/// <summary>
		/// Builds the displayees in a fixed order: strip, coordinate entries, equipment wireframes,
		/// workpiece, tool, fixture, program zero. A null project yields an empty list.
		/// </summary>
		static List<IAnchoredDisplayee> GetAnchoredDisplayeeList(
			MachiningProject? machiningProject,
			BitArray renderingFlagBitArray)
		{
			List<IAnchoredDisplayee> ret = [];
			if (machiningProject == null)
				return ret;
			Workpiece? workpiece = machiningProject.Workpiece;
			if (renderingFlagBitArray[(int)RenderingFlag.ClStrip])
				ret.Add(new AnchoredDisplayee(machiningProject.MachiningEquipment?.Workpiece?.ProgramZeroAnchor, machiningProject.ClStrip));
			if (machiningProject.MachiningEquipment != null &&
				machiningProject.CoordinateEntryDisplayee != null &&
				machiningProject.CoordinateEntryDisplayee.RenderingFlags.HasAnySet())
				ret.Add(new AnchoredDisplayee(
					new AnchorFuncSource(() => machiningProject.MachiningEquipment?
						.GetMachiningChain()?.GetTableBuckle()?.GetAnchor()),
					machiningProject.CoordinateEntryDisplayee));

			if (renderingFlagBitArray[(int)RenderingFlag.InvisibleWireframeAnchoredDisplayeeExceptNcBridgeAndCorrespondingSim] &&
				machiningProject.MachiningEquipment != null)
			{
				List<IAnchoredDisplayee> anchoredDisplayeeList = machiningProject?.MachiningEquipment?
					.GetAnchoredDisplayeeList() ?? new List<IAnchoredDisplayee>();
				// Anchors under the workpiece, tool and fixture assemblies are excluded from the
				// equipment list, because those parts have their own flags below.
				HashSet<Anchor> invisibleWireframeFrameAnchorList = [.. (machiningProject?.Workpiece?.Asmb.GetDescendantAnchors(true) ?? []),
					..machiningProject?.MachiningEquipment?.MachiningTool?.GetAsmb().GetDescendantAnchors(true) ?? [],
					..machiningProject?.MachiningEquipment?.Fixture?.Asmb.GetDescendantAnchors(true) ?? []];
				ret.AddRange(anchoredDisplayeeList.Where(d => !invisibleWireframeFrameAnchorList.Contains(d.GetAnchor())));
			}

			if (renderingFlagBitArray[(int)RenderingFlag.Workpiece] &&
				workpiece != null)
				ret.AddRange(workpiece.GetAnchoredDisplayeeList());

			if (renderingFlagBitArray[(int)RenderingFlag.MachiningTool] &&
				machiningProject.MachiningEquipment != null &&
				machiningProject.MachiningEquipment.MachiningTool != null)
				ret.Add(new AnchoredDisplayee(
					((IGetAnchor)machiningProject.MachiningEquipment.MachiningTool)?.GetAnchor(),
					machiningProject.MachiningEquipment.MachiningTool));
			if (renderingFlagBitArray[(int)RenderingFlag.Fixture] &&
				machiningProject.MachiningEquipment != null &&
				machiningProject.MachiningEquipment.Fixture != null)
				ret.Add(new AnchoredDisplayee(
					machiningProject.MachiningEquipment.Fixture?.GeomAnchor,
					machiningProject.MachiningEquipment.Fixture));

			if (renderingFlagBitArray[(int)RenderingFlag.Sim] &&
				workpiece != null)
				ret.Add(workpiece.ProgramZeroAnchor);
			return ret;
		}
	}
}
