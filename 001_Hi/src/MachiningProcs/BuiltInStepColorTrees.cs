/*
 * Builds the two built-in step color trees, keyed "MachiningState" and "MachiningStateGeometry".
 * Each tree is a fresh StepColorTree whose nodes pair a leaf Id, a display name, a short name and
 * a hue with a When condition over step property values. New sends a key to one of the two
 * builders, and KeysInOrder lists the keys in a fixed order. Both builders localise every name
 * through Text and ShortText, which look up a per-culture text source cached in a shared
 * concurrent dictionary and fall back to the English strings when no translation comes back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Hi.Common;

namespace Hi.MachiningProcs;

/// <summary>
/// 內建加工狀態 step color tree。
/// 常數提供給 code 穩定引用；EN 直接寫在字面值。
/// </summary>
public static class BuiltInStepColorTrees {
    /// <summary>
    /// The two key constants are the case labels in New and the Key each builder stamps on its
    /// tree, so editing one changes which string New accepts.
    /// </summary>
    public const string MachiningStateGeometryKey = "MachiningStateGeometry";
    public const string MachiningStateKey = "MachiningState";

    /// <summary>
    /// Each long-name CultureText Key equals the English constant it decorates, which is exactly
    /// the string Text looks up; translations are given for zh-Hant, zh-Hans, vi and ja, and any
    /// other non-English culture gets the English value back unless its text source supplies one.
    /// </summary>
    [CultureText("zh-Hant", "加工狀態", Key = "Machining State")]
    [CultureText("zh-Hans", "加工状态", Key = "Machining State")]
    [CultureText("vi", "Trạng thái gia công", Key = "Machining State")]
    [CultureText("ja", "加工状態", Key = "Machining State")]
    public const string MachiningStateName = "Machining State";

    [CultureText("zh-Hant", "加工狀態（不含物理）", Key = "Machining State (No Physics)")]
    [CultureText("zh-Hans", "加工状态（不含物理）", Key = "Machining State (No Physics)")]
    [CultureText("vi", "Trạng thái gia công (không vật lý)", Key = "Machining State (No Physics)")]
    [CultureText("ja", "加工状態（物理計算なし）", Key = "Machining State (No Physics)")]
    public const string MachiningStateGeometryName = "Machining State (No Physics)";

    [CultureText("zh-Hant", "碰撞", Key = "Collision")]
    [CultureText("zh-Hans", "碰撞", Key = "Collision")]
    [CultureText("vi", "Va chạm", Key = "Collision")]
    [CultureText("ja", "干渉", Key = "Collision")]
    public const string CollisionLeafName = "Collision";

    /// <summary>
    /// Short-name attributes use the Key "Short name of " plus the full English name, matching what
    /// ShortText builds from ShortNamePrefix, so the key follows the long name even where the
    /// English short form differs.
    /// </summary>
    [CultureText("zh-Hant", "碰撞", Key = "Short name of Collision")]
    [CultureText("zh-Hans", "碰撞", Key = "Short name of Collision")]
    [CultureText("vi", "Va chạm", Key = "Short name of Collision")]
    [CultureText("ja", "干渉", Key = "Short name of Collision")]
    public const string CollisionLeafShortName = "Collision";

    [CultureText("zh-Hant", "快移切料", Key = "Rapid cut")]
    [CultureText("zh-Hans", "快移切料", Key = "Rapid cut")]
    [CultureText("vi", "Chạy dao nhanh bóc vật liệu", Key = "Rapid cut")]
    [CultureText("ja", "早送り切削", Key = "Rapid cut")]
    public const string RapidCutLeafName = "Rapid cut";

    [CultureText("zh-Hant", "快移切料", Key = "Short name of Rapid cut")]
    [CultureText("zh-Hans", "快移切料", Key = "Short name of Rapid cut")]
    [CultureText("vi", "Nhanh bóc", Key = "Short name of Rapid cut")]
    [CultureText("ja", "早送り切削", Key = "Short name of Rapid cut")]
    public const string RapidCutLeafShortName = "Rapid cut";

    [CultureText("zh-Hant", "切削", Key = "Cutting")]
    [CultureText("zh-Hans", "切削", Key = "Cutting")]
    [CultureText("vi", "Cắt", Key = "Cutting")]
    [CultureText("ja", "切削", Key = "Cutting")]
    public const string CuttingGroupName = "Cutting";

    [CultureText("zh-Hant", "應力超限", Key = "Stress overload")]
    [CultureText("zh-Hans", "应力超限", Key = "Stress overload")]
    [CultureText("vi", "Vượt giới hạn ứng suất", Key = "Stress overload")]
    [CultureText("ja", "応力超過", Key = "Stress overload")]
    public const string StressOverloadLeafName = "Stress overload";

    /// <summary>
    /// The English short form "Stress over" differs from the key suffix "Stress overload"; English
    /// cultures get "Stress over", while the four translated cultures get the text listed here.
    /// </summary>
    [CultureText("zh-Hant", "應力超限", Key = "Short name of Stress overload")]
    [CultureText("zh-Hans", "应力超限", Key = "Short name of Stress overload")]
    [CultureText("vi", "Ứng suất", Key = "Short name of Stress overload")]
    [CultureText("ja", "応力超過", Key = "Short name of Stress overload")]
    public const string StressOverloadLeafShortName = "Stress over";

    [CultureText("zh-Hant", "主軸扭矩持續超載", Key = "Spindle torque sustained overload")]
    [CultureText("zh-Hans", "主轴扭矩持续超载", Key = "Spindle torque sustained overload")]
    [CultureText("vi", "Trục chính quá tải mô-men xoắn kéo dài", Key = "Spindle torque sustained overload")]
    [CultureText("ja", "主軸トルクの持続的過負荷", Key = "Spindle torque sustained overload")]
    public const string SpindleTorqueSustainedOverloadLeafName = "Spindle torque sustained overload";

    [CultureText("zh-Hant", "扭矩持續", Key = "Short name of Spindle torque sustained overload")]
    [CultureText("zh-Hans", "扭矩持续", Key = "Short name of Spindle torque sustained overload")]
    [CultureText("vi", "MX dài", Key = "Short name of Spindle torque sustained overload")]
    [CultureText("ja", "トルク持続", Key = "Short name of Spindle torque sustained overload")]
    public const string SpindleTorqueSustainedOverloadLeafShortName = "Trq sust.";

    [CultureText("zh-Hant", "主軸功率持續超載", Key = "Spindle power sustained overload")]
    [CultureText("zh-Hans", "主轴功率持续超载", Key = "Spindle power sustained overload")]
    [CultureText("vi", "Trục chính quá tải công suất kéo dài", Key = "Spindle power sustained overload")]
    [CultureText("ja", "主軸動力の持続的過負荷", Key = "Spindle power sustained overload")]
    public const string SpindlePowerSustainedOverloadLeafName = "Spindle power sustained overload";

    [CultureText("zh-Hant", "功率持續", Key = "Short name of Spindle power sustained overload")]
    [CultureText("zh-Hans", "功率持续", Key = "Short name of Spindle power sustained overload")]
    [CultureText("vi", "CS dài", Key = "Short name of Spindle power sustained overload")]
    [CultureText("ja", "動力持続", Key = "Short name of Spindle power sustained overload")]
    public const string SpindlePowerSustainedOverloadLeafShortName = "Pwr sust.";

    [CultureText("zh-Hant", "主軸扭矩超載", Key = "Spindle torque overload")]
    [CultureText("zh-Hans", "主轴扭矩超载", Key = "Spindle torque overload")]
    [CultureText("vi", "Trục chính quá tải mô-men xoắn", Key = "Spindle torque overload")]
    [CultureText("ja", "主軸トルクの過負荷", Key = "Spindle torque overload")]
    public const string SpindleTorqueOverloadLeafName = "Spindle torque overload";

    [CultureText("zh-Hant", "扭矩超載", Key = "Short name of Spindle torque overload")]
    [CultureText("zh-Hans", "扭矩超载", Key = "Short name of Spindle torque overload")]
    [CultureText("vi", "MX vượt", Key = "Short name of Spindle torque overload")]
    [CultureText("ja", "トルク超過", Key = "Short name of Spindle torque overload")]
    public const string SpindleTorqueOverloadLeafShortName = "Trq over";

    [CultureText("zh-Hant", "主軸功率超載", Key = "Spindle power overload")]
    [CultureText("zh-Hans", "主轴功率超载", Key = "Spindle power overload")]
    [CultureText("vi", "Trục chính quá tải công suất", Key = "Spindle power overload")]
    [CultureText("ja", "主軸動力の過負荷", Key = "Spindle power overload")]
    public const string SpindlePowerOverloadLeafName = "Spindle power overload";

    [CultureText("zh-Hant", "功率超載", Key = "Short name of Spindle power overload")]
    [CultureText("zh-Hans", "功率超载", Key = "Short name of Spindle power overload")]
    [CultureText("vi", "CS vượt", Key = "Short name of Spindle power overload")]
    [CultureText("ja", "動力超過", Key = "Short name of Spindle power overload")]
    public const string SpindlePowerOverloadLeafShortName = "Pwr over";

    /// <summary>
    /// These obsolete aliases are const and equal to the renamed constants, so old references
    /// compile with a warning and yield identical values; being const, their values are copied into
    /// callers at compile time.
    /// </summary>
    [Obsolete("Renamed to SpindleTorqueOverloadLeafName.")]
    public const string SpindleTorqueBriefOverloadLeafName = SpindleTorqueOverloadLeafName;

    [Obsolete("Renamed to SpindleTorqueOverloadLeafShortName.")]
    public const string SpindleTorqueBriefOverloadLeafShortName = SpindleTorqueOverloadLeafShortName;

    [Obsolete("Renamed to SpindlePowerOverloadLeafName.")]
    public const string SpindlePowerBriefOverloadLeafName = SpindlePowerOverloadLeafName;

    [Obsolete("Renamed to SpindlePowerOverloadLeafShortName.")]
    public const string SpindlePowerBriefOverloadLeafShortName = SpindlePowerOverloadLeafShortName;

    [CultureText("zh-Hant", "主軸過熱", Key = "Spindle overheat")]
    [CultureText("zh-Hans", "主轴过热", Key = "Spindle overheat")]
    [CultureText("vi", "Trục chính quá nhiệt", Key = "Spindle overheat")]
    [CultureText("ja", "主軸の過熱", Key = "Spindle overheat")]
    public const string SpindleOverheatLeafName = "Spindle overheat";

    [CultureText("zh-Hant", "主軸過熱", Key = "Short name of Spindle overheat")]
    [CultureText("zh-Hans", "主轴过热", Key = "Short name of Spindle overheat")]
    [CultureText("vi", "Quá nhiệt", Key = "Short name of Spindle overheat")]
    [CultureText("ja", "主軸の過熱", Key = "Short name of Spindle overheat")]
    public const string SpindleOverheatLeafShortName = "Overheat";

    [CultureText("zh-Hant", "斷刀概率偏高", Key = "High breakage probability")]
    [CultureText("zh-Hans", "断刀概率偏高", Key = "High breakage probability")]
    [CultureText("vi", "Xác suất gãy dao cao", Key = "High breakage probability")]
    [CultureText("ja", "工具折損確率が高い", Key = "High breakage probability")]
    public const string HighBreakageProbabilityLeafName = "High breakage probability";

    [CultureText("zh-Hant", "斷刀概率", Key = "Short name of High breakage probability")]
    [CultureText("zh-Hans", "断刀概率", Key = "Short name of High breakage probability")]
    [CultureText("vi", "XS gãy", Key = "Short name of High breakage probability")]
    [CultureText("ja", "折損確率", Key = "Short name of High breakage probability")]
    public const string HighBreakageProbabilityLeafShortName = "Break prob";

    [CultureText("zh-Hant", "負載未評估", Key = "Load not evaluated")]
    [CultureText("zh-Hans", "负载未评估", Key = "Load not evaluated")]
    [CultureText("vi", "Chưa đánh giá tải", Key = "Load not evaluated")]
    [CultureText("ja", "負荷未評価", Key = "Load not evaluated")]
    public const string LoadNotEvaluatedLeafName = "Load not evaluated";

    [CultureText("zh-Hant", "負載未評估", Key = "Short name of Load not evaluated")]
    [CultureText("zh-Hans", "负载未评估", Key = "Short name of Load not evaluated")]
    [CultureText("vi", "Chưa đ.giá", Key = "Short name of Load not evaluated")]
    [CultureText("ja", "負荷未評価", Key = "Short name of Load not evaluated")]
    public const string LoadNotEvaluatedLeafShortName = "Not eval.";

    [CultureText("zh-Hant", "熱應力超限", Key = "Thermal stress overload")]
    [CultureText("zh-Hans", "热应力超限", Key = "Thermal stress overload")]
    [CultureText("vi", "Vượt giới hạn ứng suất nhiệt", Key = "Thermal stress overload")]
    [CultureText("ja", "熱応力超過", Key = "Thermal stress overload")]
    public const string ThermalStressOverloadLeafName = "Thermal stress overload";

    [CultureText("zh-Hant", "熱應力超限", Key = "Short name of Thermal stress overload")]
    [CultureText("zh-Hans", "热应力超限", Key = "Short name of Thermal stress overload")]
    [CultureText("vi", "ƯS nhiệt", Key = "Short name of Thermal stress overload")]
    [CultureText("ja", "熱応力超過", Key = "Short name of Thermal stress overload")]
    public const string ThermalStressOverloadLeafShortName = "Th. stress";

    [CultureText("zh-Hant", "正常切削", Key = "Normal cutting")]
    [CultureText("zh-Hans", "正常切削", Key = "Normal cutting")]
    [CultureText("vi", "Cắt bình thường", Key = "Normal cutting")]
    [CultureText("ja", "正常切削", Key = "Normal cutting")]
    public const string NormalCuttingLeafName = "Normal cutting";

    [CultureText("zh-Hant", "正常切削", Key = "Short name of Normal cutting")]
    [CultureText("zh-Hans", "正常切削", Key = "Short name of Normal cutting")]
    [CultureText("vi", "Cắt thường", Key = "Short name of Normal cutting")]
    [CultureText("ja", "正常切削", Key = "Short name of Normal cutting")]
    public const string NormalCuttingLeafShortName = "Normal cut";

    [CultureText("zh-Hant", "切削（負載未評估）", Key = "Cutting (load not evaluated)")]
    [CultureText("zh-Hans", "切削（负载未评估）", Key = "Cutting (load not evaluated)")]
    [CultureText("vi", "Cắt (chưa đánh giá tải)", Key = "Cutting (load not evaluated)")]
    [CultureText("ja", "切削（負荷未評価）", Key = "Cutting (load not evaluated)")]
    public const string CuttingLeafName = "Cutting (load not evaluated)";

    [CultureText("zh-Hant", "切削", Key = "Short name of Cutting (load not evaluated)")]
    [CultureText("zh-Hans", "切削", Key = "Short name of Cutting (load not evaluated)")]
    [CultureText("vi", "Cắt", Key = "Short name of Cutting (load not evaluated)")]
    [CultureText("ja", "切削", Key = "Short name of Cutting (load not evaluated)")]
    public const string CuttingLeafShortName = "Cutting";

    [CultureText("zh-Hant", "空切", Key = "Air cut")]
    [CultureText("zh-Hans", "空切", Key = "Air cut")]
    [CultureText("vi", "Chạy không cắt", Key = "Air cut")]
    [CultureText("ja", "エアカット", Key = "Air cut")]
    public const string AirCutLeafName = "Air cut";

    [CultureText("zh-Hant", "空切", Key = "Short name of Air cut")]
    [CultureText("zh-Hans", "空切", Key = "Short name of Air cut")]
    [CultureText("vi", "Không cắt", Key = "Short name of Air cut")]
    [CultureText("ja", "エアカット", Key = "Short name of Air cut")]
    public const string AirCutLeafShortName = "Air cut";

    [CultureText("zh-Hant", "快移", Key = "Rapid")]
    [CultureText("zh-Hans", "快移", Key = "Rapid")]
    [CultureText("vi", "Chạy dao nhanh", Key = "Rapid")]
    [CultureText("ja", "早送り", Key = "Rapid")]
    public const string RapidLeafName = "Rapid";

    [CultureText("zh-Hant", "快移", Key = "Short name of Rapid")]
    [CultureText("zh-Hans", "快移", Key = "Short name of Rapid")]
    [CultureText("vi", "Nhanh", Key = "Short name of Rapid")]
    [CultureText("ja", "早送り", Key = "Short name of Rapid")]
    public const string RapidLeafShortName = "Rapid";

    // 兩樹共用的穩定 Id（Leaf.Id 編號 scope 為單一色樹）。
    public const int CollisionLeafId = 1;
    /// <summary>
    /// Collision, Rapid cut, Air cut and Rapid use the same Ids in both builders, so such a leaf
    /// keeps its number whichever tree it sits in.
    /// </summary>
    public const int RapidCutLeafId = 2;
    public const int StressOverloadLeafId = 4;
    public const int SpindleTorqueSustainedOverloadLeafId = 5;
    public const int SpindleTorqueOverloadLeafId = 6;
    public const int SpindleOverheatLeafId = 7;
    public const int LoadNotEvaluatedLeafId = 8;
    public const int NormalCuttingLeafId = 9;
    public const int AirCutLeafId = 10;
    public const int RapidLeafId = 11;
    public const int CuttingGroupId = 12;
    public const int SpindlePowerSustainedOverloadLeafId = 13;
    public const int SpindlePowerOverloadLeafId = 14;
    public const int ThermalStressOverloadLeafId = 15;
    public const int HighBreakageProbabilityLeafId = 16;

    // Id 重用：舊名沿用新名的 Id。
    [Obsolete("Renamed to SpindleTorqueOverloadLeafId.")]
    public const int SpindleTorqueBriefOverloadLeafId = SpindleTorqueOverloadLeafId;

    [Obsolete("Renamed to SpindlePowerOverloadLeafId.")]
    public const int SpindlePowerBriefOverloadLeafId = SpindlePowerOverloadLeafId;

    /// <summary>
    /// CuttingLeafId reuses 8, the number of LoadNotEvaluatedLeafId, which the single-tree Id scope
    /// allows because Cutting appears only in the geometry tree and Load not evaluated only in the
    /// full tree; both leaves also use hue 210.
    /// </summary>
    public const int CuttingLeafId = 8;

    /// <summary>
    /// One above the largest Id in the geometry tree, whose leaves are 1, 2, 8, 10 and 11.
    /// </summary>
    public const int MachiningStateGeometryNextId = 12;
    /// <summary>
    /// One above the largest Id in the full tree, which uses 1, 2 and 4 through 16, counting the
    /// Cutting group as 12.
    /// </summary>
    public const int MachiningStateNextId = 17;

    // 比值常數：StepColorTerm.Value 以此為刻度。
    public const double StressOverloadRatio = 1.0;
    /// <summary>
    /// All four thresholds are 1.0, but the operators differ: stress, thermal stress, breakage,
    /// overheat and the sustain term use Ge, so a ratio of exactly 1.0 matches, while the spindle
    /// torque and power terms use Gt, so a SpdlTrqBrief of exactly 1.0 does not match the torque
    /// overload leaf but 1.01 does.
    /// </summary>
    public const double SpindleOverloadRatio = 1.0;
    public const double SpindleOverheatRatio = 1.0;
    public const double ThermalStressOverloadRatio = 1.0;

    public const double SpindleOverloadMarginSteps = 1.0;
    public const double SpindleSlowdownEndpointReached = 1.0;

    [Obsolete("The spindle's sustained leaves read SpindleOverloadMarginSteps and SpindleSlowdownEndpointReached since 2026-11-15; no leaf reads a run's revolutions against this.")]
    public const double SpindleSustainedOverloadRevolutions = 2.0;

    [Obsolete("Renamed to SpindleOverloadRatio.")]
    public const double BriefOverloadRatio = SpindleOverloadRatio;

    /// <summary>
    /// Created once and shared; MachiningStateKey comes first, and each entry has a matching case
    /// in New.
    /// </summary>
    static readonly IReadOnlyList<string> sKeysInOrder = [MachiningStateKey, MachiningStateGeometryKey];

    public static IReadOnlyList<string> KeysInOrder => sKeysInOrder;

    /// <summary>
    /// Any key other than the two constants yields null despite the non-nullable return type, so a
    /// caller passing an arbitrary key must check the result; a switch on string constants compares
    /// with ordinal, case-sensitive equality, so "machiningstate" also yields null.
    /// </summary>
    public static StepColorTree New(string key, CultureInfo? culture = null) => key switch {
        MachiningStateKey => NewMachiningState(culture),
        MachiningStateGeometryKey => NewMachiningStateGeometry(culture),
        _ => null!
    };

    /// <summary>
    /// Must stay identical to the "Short name of " prefix in the short-name attribute Keys,
    /// trailing space included, or ShortText builds keys that differ from those Keys.
    /// </summary>
    const string ShortNamePrefix = "Short name of ";
    /// <summary>
    /// Each call builds a new tree with new nodes, so a caller can edit the result without touching
    /// other trees; top-level nodes are added in the order Collision, Rapid cut, the Cutting group,
    /// Air cut and Rapid.
    /// </summary>
    public static StepColorTree NewMachiningState(CultureInfo? culture = null) {
        StepColorTree t = new();
        t.Key = MachiningStateKey;
        t.Name = Text(MachiningStateName, culture);
        // NextId is taken from the constant rather than computed from the leaves added below, so
        // it only stays above their Ids as long as MachiningStateNextId is kept in step with them.
        t.NextId = MachiningStateNextId;
        // Collision matches on the mere presence of a Collide value, whatever it is, and shares
        // hue 0 with Rapid cut, so the two get the same color.
        t.Nodes.Add(new StepColorLeaf {
            Id = CollisionLeafId,
            Name = Text(CollisionLeafName, culture),
            ShortName = ShortText(CollisionLeafName, CollisionLeafName, culture),
            Hue_deg = 00,
            When = StepColorCondition.All(StepColorTerm.HasValue(StepPropertyKeys.Collide))
        });
        // Rapid cut requires RapidCut to equal exactly 1; any other value, or none, fails this
        // term.
        t.Nodes.Add(new StepColorLeaf {
            Id = RapidCutLeafId,
            Name = Text(RapidCutLeafName, culture),
            ShortName = ShortText(RapidCutLeafName, RapidCutLeafName, culture),
            Hue_deg = 00,
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.RapidCut, StepColorOp.Eq, 1))
        });
        // The group carries only the condition Geom equals 1 and sets no hue, short name or
        // ValueKey; its children use hue 28 for stress, breakage and both sustained overloads, 50
        // for the torque, power and overheat overloads, 80 for thermal stress, 210 for load not
        // evaluated and 120 for normal cutting.
        StepColorGroup cuttingGroup = new() {
            Id = CuttingGroupId,
            Name = Text(CuttingGroupName, culture),
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.Geom, StepColorOp.Eq, 1)),
            Children = {
                new StepColorLeaf {
                    // Stress and breakage both compare against StressOverloadRatio, so changing
                    // that constant moves both thresholds. Each sustained leaf joins two terms
                    // with All: SpdlTrqRat 1.2 with SpdlSustainRat 0.9 fails the sustained torque
                    // leaf, while 1.2 with 1.0 matches it. Overheat also needs a SpdlPwrBrief
                    // value to be present. Load not evaluated uses Any, so one missing StressRat,
                    // SpdlTrqBrief or SpdlPwrBrief value is enough. Normal cutting is the only
                    // child with no When.
                    Id = StressOverloadLeafId,
                    Name = Text(StressOverloadLeafName, culture),
                    ShortName = ShortText(StressOverloadLeafName, StressOverloadLeafShortName, culture),
                    Hue_deg = 28f,
                    ValueKey = StepPropertyKeys.StressRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.StressRat, StepColorOp.Ge, StressOverloadRatio))
                },
                new StepColorLeaf {
                    Id = HighBreakageProbabilityLeafId,
                    Name = Text(HighBreakageProbabilityLeafName, culture),
                    ShortName = ShortText(HighBreakageProbabilityLeafName, HighBreakageProbabilityLeafShortName, culture),
                    Hue_deg = 28f,
                    ValueKey = StepPropertyKeys.BreakageProbRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.BreakageProbRat, StepColorOp.Ge, StressOverloadRatio))
                },
                new StepColorLeaf {
                    Id = SpindleTorqueSustainedOverloadLeafId,
                    Name = Text(SpindleTorqueSustainedOverloadLeafName, culture),
                    ShortName = ShortText(SpindleTorqueSustainedOverloadLeafName, SpindleTorqueSustainedOverloadLeafShortName, culture),
                    Hue_deg = 28f,
                    ValueKey = StepPropertyKeys.SpdlRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.SpdlTrqRat, StepColorOp.Gt, SpindleOverloadRatio), new StepColorTerm(StepPropertyKeys.SpdlSustainRat, StepColorOp.Ge, SpindleOverloadRatio))
                },
                new StepColorLeaf {
                    Id = SpindlePowerSustainedOverloadLeafId,
                    Name = Text(SpindlePowerSustainedOverloadLeafName, culture),
                    ShortName = ShortText(SpindlePowerSustainedOverloadLeafName, SpindlePowerSustainedOverloadLeafShortName, culture),
                    Hue_deg = 28f,
                    ValueKey = StepPropertyKeys.SpdlRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.SpdlPwrRat, StepColorOp.Gt, SpindleOverloadRatio), new StepColorTerm(StepPropertyKeys.SpdlSustainRat, StepColorOp.Ge, SpindleOverloadRatio))
                },
                new StepColorLeaf {
                    Id = SpindleTorqueOverloadLeafId,
                    Name = Text(SpindleTorqueOverloadLeafName, culture),
                    ShortName = ShortText(SpindleTorqueOverloadLeafName, SpindleTorqueOverloadLeafShortName, culture),
                    Hue_deg = 50f,
                    ValueKey = StepPropertyKeys.SpdlRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.SpdlTrqBrief, StepColorOp.Gt, SpindleOverloadRatio))
                },
                new StepColorLeaf {
                    Id = SpindlePowerOverloadLeafId,
                    Name = Text(SpindlePowerOverloadLeafName, culture),
                    ShortName = ShortText(SpindlePowerOverloadLeafName, SpindlePowerOverloadLeafShortName, culture),
                    Hue_deg = 50f,
                    ValueKey = StepPropertyKeys.SpdlPwrBrief,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.SpdlPwrBrief, StepColorOp.Gt, SpindleOverloadRatio))
                },
                new StepColorLeaf {
                    Id = SpindleOverheatLeafId,
                    Name = Text(SpindleOverheatLeafName, culture),
                    ShortName = ShortText(SpindleOverheatLeafName, SpindleOverheatLeafShortName, culture),
                    Hue_deg = 50f,
                    ValueKey = StepPropertyKeys.SpdlOvhRat,
                    When = StepColorCondition.All(StepColorTerm.HasValue(StepPropertyKeys.SpdlPwrBrief), new StepColorTerm(StepPropertyKeys.SpdlOvhRat, StepColorOp.Ge, SpindleOverheatRatio))
                },
                new StepColorLeaf {
                    Id = ThermalStressOverloadLeafId,
                    Name = Text(ThermalStressOverloadLeafName, culture),
                    ShortName = ShortText(ThermalStressOverloadLeafName, ThermalStressOverloadLeafShortName, culture),
                    Hue_deg = 80f,
                    ValueKey = StepPropertyKeys.ThrmlRat,
                    When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.ThrmlRat, StepColorOp.Ge, ThermalStressOverloadRatio))
                },
                new StepColorLeaf {
                    Id = LoadNotEvaluatedLeafId,
                    Name = Text(LoadNotEvaluatedLeafName, culture),
                    ShortName = ShortText(LoadNotEvaluatedLeafName, LoadNotEvaluatedLeafShortName, culture),
                    Hue_deg = 210f,
                    When = StepColorCondition.Any(StepColorTerm.NoValue(StepPropertyKeys.StressRat), StepColorTerm.NoValue(StepPropertyKeys.SpdlTrqBrief), StepColorTerm.NoValue(StepPropertyKeys.SpdlPwrBrief))
                },
                new StepColorLeaf {
                    Id = NormalCuttingLeafId,
                    Name = Text(NormalCuttingLeafName, culture),
                    ShortName = ShortText(NormalCuttingLeafName, NormalCuttingLeafShortName, culture),
                    Hue_deg = 120f
                }
            }
        };
        // The group goes in after Collision and Rapid cut and before Air cut and Rapid.
        t.Nodes.Add(cuttingGroup);
        // Air cut needs both Geom and Rapid to equal 0, so a step with Geom 0 and Rapid 1 fails
        // it; Rapid, added next, is the only top-level node without a When.
        t.Nodes.Add(new StepColorLeaf {
            Id = AirCutLeafId,
            Name = Text(AirCutLeafName, culture),
            ShortName = ShortText(AirCutLeafName, AirCutLeafShortName, culture),
            Hue_deg = 180f,
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.Geom, StepColorOp.Eq, 0), new StepColorTerm(StepPropertyKeys.Rapid, StepColorOp.Eq, 0))
        });
        t.Nodes.Add(new StepColorLeaf {
            Id = RapidLeafId,
            Name = Text(RapidLeafName, culture),
            ShortName = ShortText(RapidLeafName, RapidLeafShortName, culture),
            Hue_deg = 280
        });
        return t;
    }

    /// <summary>
    /// Follows the same pattern as NewMachiningState, but the whole Cutting group is replaced by a
    /// single Cutting leaf, so no stress, spindle or thermal property is read; Collision, Rapid
    /// cut, Air cut and Rapid get the same Ids, hues and conditions as in the full tree.
    /// </summary>
    public static StepColorTree NewMachiningStateGeometry(CultureInfo? culture = null) {
        StepColorTree t = new();
        t.Key = MachiningStateGeometryKey;
        t.Name = Text(MachiningStateGeometryName, culture);
        t.NextId = MachiningStateGeometryNextId;
        t.Nodes.Add(new StepColorLeaf {
            Id = CollisionLeafId,
            Name = Text(CollisionLeafName, culture),
            ShortName = ShortText(CollisionLeafName, CollisionLeafName, culture),
            Hue_deg = 00,
            When = StepColorCondition.All(StepColorTerm.HasValue(StepPropertyKeys.Collide))
        });
        t.Nodes.Add(new StepColorLeaf {
            Id = RapidCutLeafId,
            Name = Text(RapidCutLeafName, culture),
            ShortName = ShortText(RapidCutLeafName, RapidCutLeafName, culture),
            Hue_deg = 00,
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.RapidCut, StepColorOp.Eq, 1))
        });
        // The Cutting leaf takes the Geom equals 1 condition that the group carries in the full
        // tree, with Id 8 and hue 210.
        t.Nodes.Add(new StepColorLeaf {
            Id = CuttingLeafId,
            Name = Text(CuttingLeafName, culture),
            ShortName = ShortText(CuttingLeafName, CuttingLeafShortName, culture),
            Hue_deg = 210,
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.Geom, StepColorOp.Eq, 1))
        });
        t.Nodes.Add(new StepColorLeaf {
            Id = AirCutLeafId,
            Name = Text(AirCutLeafName, culture),
            ShortName = ShortText(AirCutLeafName, AirCutLeafShortName, culture),
            Hue_deg = 180f,
            When = StepColorCondition.All(new StepColorTerm(StepPropertyKeys.Geom, StepColorOp.Eq, 0), new StepColorTerm(StepPropertyKeys.Rapid, StepColorOp.Eq, 0))
        });
        t.Nodes.Add(new StepColorLeaf {
            Id = RapidLeafId,
            Name = Text(RapidLeafName, culture),
            ShortName = ShortText(RapidLeafName, RapidLeafShortName, culture),
            Hue_deg = 280
        });
        return t;
    }

    /// <summary>
    /// Holds one text source per culture name, compared case-insensitively so "ja-JP" and "JA-jp"
    /// share an entry; it lives as long as the type does and is shared by Text and ShortText across
    /// threads.
    /// </summary>
    static readonly ConcurrentDictionary<string, ICommandTextSource> TextSourcesByCulture = new(StringComparer.OrdinalIgnoreCase);

    // 色樹名稱文字取自本類別的翻譯資源；英文或未指定文化時直接回傳英文。
    public static string Text(string english, CultureInfo? culture) {
        // Returns english unchanged, without touching the cache, for a null string, a null
        // culture, the invariant culture (whose Name is empty) or any English culture such as
        // en-GB.
        if (english == null || culture == null || string.IsNullOrEmpty(culture.Name) || culture.TwoLetterISOLanguageName == "en")
            return english;
        // GetOrAdd may run the factory more than once when threads race on a new culture name, but
        // only one source is kept; the factory uses the captured culture rather than its key
        // argument. A null result from the indexer falls back to english, so "Air cut" under fr-FR
        // stays "Air cut" unless the fr-FR source returns a text for that key.
        return TextSourcesByCulture.GetOrAdd(culture.Name, c => ResourceUtil.GenTextSource(culture, typeof(BuiltInStepColorTrees)))[english] is { } text ? text : english;
    }

    // ShortName 以 key "Short name of {Name}"（Name 為 English）查翻譯；無 key 或回傳 key 本身時 fallback 到 englishShortName。
    public static string ShortText(string englishName, string englishShortName, CultureInfo? culture) {
        // Only englishName is checked for null; for a null, invariant or English culture the
        // English short form is returned directly, without a lookup.
        if (englishName == null || culture == null || string.IsNullOrEmpty(culture.Name) || culture.TwoLetterISOLanguageName == "en")
            return englishShortName;
        ICommandTextSource src = TextSourcesByCulture.GetOrAdd(culture.Name, c => ResourceUtil.GenTextSource(culture, typeof(BuiltInStepColorTrees)));
        // For example, englishName "Spindle overheat" gives the key "Short name of Spindle
        // overheat", the same Key carried by the four attributes on SpindleOverheatLeafShortName.
        string key = ShortNamePrefix + englishName;
        string text = src[key];
        // Falls back when the source returns null or echoes the key unchanged, so a culture with
        // no short-name entry shows the English short form instead of the "Short name of" key
        // text.
        return text != null && text != key ? text : englishShortName;
    }

}
