/*
 * Collects the APT shape parameters of a project's milling tools, taking the tool in the setup
 * equipment first and then every tool in the tool house in ascending key order. Both steps go
 * through the single-tool Of. It keeps a tool only when its cutter is a MillingCutter with an
 * AptProfile whose Apt yields a non-null GeneralApt that does not refuse geometry. Rejected tools
 * are skipped rather than represented by null.
 */
using System;
using System.Collections.Generic;
using Hi.Machining;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.MachiningProcs;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// 提交端提取刀具形状：项目当前刀具 + 刀库内全部刀具（刀号升序），
/// 仅取指 AptProfile 刀形、拿得到参数（<see
/// cref="IGetGeneralApt.GetGeneralApt"/> 非 null）且非拒绝形态
/// （<see cref="GeneralApt.RefusesGeometry"/> 为 false）者。
/// </summary>
public static class AptCutterShapes
{
    public static IReadOnlyList<GeneralApt> Of(MachiningProject project)
    {
        var result = new List<GeneralApt>();
        if (project == null)
        {
            return result;
        }

        // 当前刀
        AddIfAccepted(result, project.SetupEquipment?.MachiningTool);

        var house = project.MachiningToolHouse;
        if (house is null)
        {
            return result;
        }

        // 刀库：先快照再按刀号排序
        KeyValuePair<int, IMachiningTool>[] entries;
        try
        {
            // If taking the snapshot throws either of these two exceptions, the tool house is
            // skipped and only the current tool, if accepted, is returned.
            entries = System.Linq.Enumerable.ToArray(house);
        }
        catch (Exception ex) when (ex is ArgumentException or
            InvalidOperationException)
        {
            return result;
        }

        // Keys are compared numerically, so tools enumerated as 2, 10, 1 come out as 1, 2, 10.
        Array.Sort(entries, static (a, b) => a.Key.CompareTo(b.Key));
        foreach (var entry in entries)
        {
            AddIfAccepted(result, entry.Value);
        }

        return result;
    }

    /// <summary>
    /// 单把刀的形状：刀壳实现 <see cref="IGetGeneralApt"/>，且取得的
    /// <see cref="GeneralApt"/> 既非 null 又不是拒绝形态即返回其副本；否则 null。
    /// </summary>
    public static GeneralApt Of(IMachiningTool tool)
    {
        var cutter = tool?.Cutter as MillingCutter;
        var aptGetter = cutter?.ShaperProfile as AptProfile;
        if (aptGetter is null)
        {
            return null;
        }

        var apt = (aptGetter.Apt as IGetGeneralApt)?.GetGeneralApt();
        if (apt is null || apt.RefusesGeometry)
        {
            return null;
        }

        return new GeneralApt(apt);
    }

    private static void AddIfAccepted(
        List<GeneralApt> target, IMachiningTool tool)
    {
        var apt = Of(tool);
        if (apt != null)
        {
            target.Add(apt);
        }
    }
}
