// Stand-in for the milling-force engine (the force model that turns a cutting parameter, a tool,
// a motion step and its layer engagement into the forces and moments of each division of a
// revolution). It is a plain model, linear in the coefficients: coefficient k pushes each engaged
// flute element along the tangential, radial or axial direction (k mod 3), scaled by the chip
// thickness to the power k / 3 and by the side layer's thickness. Bottom layers and anything else
// of the cutting physics are not simulated.
using Hi.Geom;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.MillingTools;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces;

/// <summary>Stand-in: the physics pack the engine prepares once for a tool and a parameter.</summary>
public sealed class MillingToolPhysicsPack
{
    public MillingTool MillingTool { get; private init; }
    public ICuttingPara CuttingPara { get; private init; }

    public static MillingToolPhysicsPack Build(MillingTool millingTool, ICuttingPara cuttingPara)
        => new() { MillingTool = millingTool, CuttingPara = cuttingPara };
}

/// <summary>Stand-in for the engine's milling-force computation.</summary>
public static class MillingForceUtil
{
    /// <summary>
    /// Forces and moments on the tool at <paramref name="divisionNum"/> divisions of one
    /// revolution; a step without engagement gives a no-cut luggage.
    /// </summary>
    public static void GetMillingFoce(ICuttingPara para, IMachiningTool tool, MachineMotionStep step,
        LayerMillingEngagement engagement, out MillingForceBrief brief, out MillingForceLuggage luggage,
        double maxForce_N, bool withThermal, int divisionNum, MillingToolPhysicsPack physicsPack = null)
    {
        int fluteNum = Math.Max(1, tool?.GetFluteNum() ?? 1);
        double radius_mm = ((tool?.Cutter as MillingCutter)?.EffectiveCuttingDiameter_mm ?? double.NaN) / 2;
        if (!(radius_mm > 0))
            radius_mm = 5;
        double feedPerTooth_mm = MillingUtil.GetFeedPerTooth_mm(step.Feedrate_mmdmin / 60, step.SpindleSpeed_rpm * Math.PI / 30, fluteNum);
        if (!(feedPerTooth_mm > 0))
            feedPerTooth_mm = 0.05;
        var toTool = new vec3d_t[divisionNum];
        var moments = new vec3d_t[divisionNum];
        var toWorkpiece = new vec3d_t[divisionNum];
        var layers = engagement?.SideEngagements ?? new SortedList<double, EngagementLayer>();
        for (int j = 0; j < divisionNum; j++)
        {
            vec3d_t force = default, moment = default;
            for (int f = 0; f < fluteNum; f++)
            {
                double phi = 2 * Math.PI * (j / (double)divisionNum + f / (double)fluteNum);
                foreach (var (z, layer) in layers)
                {
                    if (!layer.Ranges.Any(range => IsEngaged(phi, range.Min, range.Max)))
                        continue;
                    double h = feedPerTooth_mm * Math.Abs(Math.Sin(phi));
                    var tangential = new vec3d_t(-Math.Sin(phi), Math.Cos(phi), 0);
                    var radial = new vec3d_t(Math.Cos(phi), Math.Sin(phi), 0);
                    var axial = new vec3d_t(0, 0, 1);
                    vec3d_t element = default;
                    for (int k = 0; k < para.ElementNum; k++)
                    {
                        var direction = (k % 3) switch { 0 => tangential, 1 => radial, _ => axial };
                        element += direction * (para.GetElementByIndex(k) * Math.Pow(h, k / 3) * layer.Dv);
                    }
                    force += element;
                    moment += vec3d_t.Cross(new vec3d_t(radius_mm * Math.Cos(phi), radius_mm * Math.Sin(phi), z) * 1e-3, element);
                }
            }
            toTool[j] = force;
            moments[j] = moment;
            toWorkpiece[j] = -force;
        }
        luggage = new MillingForceLuggage(0, toTool, moments, toWorkpiece);
        double max = toTool.Select(v => v.Length).DefaultIfEmpty(0).Max();
        brief = new MillingForceBrief(max > 0 ? MillingForceBrief.CutTag : MillingForceBrief.NoCutTag, max, 0);
    }

    static bool IsEngaged(double phi, double entry, double exit)
    {
        double span = exit - entry;
        double offset = phi - entry;
        offset -= 2 * Math.PI * Math.Floor(offset / (2 * Math.PI));
        return span >= 2 * Math.PI || offset <= span;
    }

    /// <summary>The forces on the workpiece; the stand-in keeps them on the program coordinate already.</summary>
    public static vec3d_t[] GetCuttingForcesToWorkpieceOnProgramCoordinate_N(this MillingForceLuggage luggage, MachineMotionStep step)
        => luggage.CuttingForcesToWorkpieceOnProgramCoordinate_N;

    /// <summary>The moments about the point at <paramref name="height_mm"/> up the spindle axis from the tool tip.</summary>
    public static vec3d_t[] GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(this MillingForceLuggage luggage, double height_mm)
    {
        double h = double.IsFinite(height_mm) ? height_mm * 1e-3 : 0;
        return luggage.MomentsToToolOnToolRunningCoordinate_Nm
            .Select((m, j) => m - vec3d_t.Cross(new vec3d_t(0, 0, h), luggage.CuttingForcesToToolOnToolRunningCoordinate_N[j]))
            .ToArray();
    }
}

/// <summary>Stand-in for the engine's tool-pose geometry of a motion step.</summary>
public static class MachineMotionStepGeometry
{
    extension(MachineMotionStep step)
    {
        /// <summary>Transform from the workpiece geometry to the tool running coordinate; the stand-in takes the step's end pose.</summary>
        public mat4d_t CdnTransformWorkpieceGeomToToolRunning => step.SeqOnWorkpieceGeomCoordinate?.cur ?? mat4d_t.Idt;
    }

    /// <summary>The tooth poses over the step on the tool running coordinate; the stand-in takes the step's poses.</summary>
    public static SeqPair<mat4d_t> GetToothSeqOnToolRunningCoordinate(this MachineMotionStep step, IMachiningTool tool)
        => step.SeqOnWorkpieceGeomCoordinate ?? new SeqPair<mat4d_t>(mat4d_t.Idt, mat4d_t.Idt);
}
