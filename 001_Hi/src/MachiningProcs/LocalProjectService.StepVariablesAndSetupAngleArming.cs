/*
 * Keeps user-defined step properties, step color trees and setup-angle estimation in step with the
 * loaded project and the cutter-location strip. A color tree can be scanned over a pose range,
 * where each touched step is tallied into a leaf, or traced for a single step. User step variables
 * are rebuilt from the project, compiled, published as one snapshot, and then reported and added
 * to the property-access dictionary. Setup-angle estimation is a single armed slot that is swapped
 * atomically: arming, observing steps, restarting, expiring and disarming all race on it with
 * compare-exchange, so only one path retires a given arming.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hi.Common;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Microsoft.Extensions.Logging;

namespace Hi.MachiningProcs;

public partial class LocalProjectService : IProjectService, IMachiningProjectGetter, IMachiningService, IGetMachiningEquipment, IStepPropertyAccessHost, IDisposable
{
    /// <summary>
    /// Collects the key of every color tree whose referenced keys contain `key`, using ordinal
    /// comparison. A null or empty key, or a project with no tree list, gives an empty list. The
    /// list is returned whether or not a warning is sent.
    /// </summary>
    public IReadOnlyList<string> ReportStepColorTreesReferencing(string key, IProgress<IMessage>? messageProgress)
    {
        List<string> referencingTreeKeys = [];
        if (!string.IsNullOrEmpty(key))
        {
            var treeList = MachiningProject?.StepColorTreeList ?? [];
            foreach (var tree in treeList)
            {
                if (tree is null || string.IsNullOrEmpty(tree.Key))
                {
                    continue;
                }

                // Keeps each tree key at most once in the result, even when several trees share
                // that key.
                if (referencingTreeKeys.Contains(tree.Key))
                {
                    continue;
                }

                if (tree.GetReferencedKeys().Contains(key, StringComparer.Ordinal))
                {
                    referencingTreeKeys.Add(tree.Key);
                }
            }
        }

        // Warns only when at least one referencing tree was found and a progress sink was given.
        // The warning lists all referencing trees in one message.
        if (referencingTreeKeys.Count > 0 && messageProgress is not null)
        {
            var joined = string.Join(", ", referencingTreeKeys);
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Catalog.StepPropertyStillReferenced,
                $"참조 중인 색상 트리 '{joined}'이(가) 있는 단계 속성 '{key}'(을)를 제거하여 색상 트리가 더 이상 참조할 수 없습니다.");
        }

        return referencingTreeKeys;
    }

    #region 전용 단계 색상 트리 판단

    /*----- 전용 단계 색상 트리 파생 값 계산 API 구현 -----*/

    public StepColorTreeScan ScanStepColorTree(
        CompiledStepColorTree? compiled,
        int begin,
        int end,
        CancellationToken cancellation)
    {
        // The strip is read once so the whole scan runs against one strip reference. A negative
        // begin is clamped to zero. Each leaf gets a step count, a total in seconds and a first
        // step index. An index of -1 means the leaf has not been reached yet.
        var clStrip = ClStrip;
        begin = Math.Max(begin, 0);
        var leaves = compiled?.Leaves ?? [];
        var leafValues = new int[leaves.Count];
        var leafSteps = new double[leaves.Count];
        var leafFirstIndices = new int[leaves.Count];
        Array.Fill(leafFirstIndices, -1);
        // With no compiled tree or no strip, the result is an empty scan that ends at `begin` and
        // is marked complete.
        if (compiled is null || clStrip is null)
        {
            return BuildScan(
                begin, 0, 0, 0d, 0, 0, 0d, 0, true);
        }

        int totalPoseCount = clStrip.StripPosesCount;
        // Keeps the range inside the strip and never below begin. For example, begin 10 with end
        // 500 over 300 poses gives 300, and begin 10 with end 5 gives 10, which is an empty range.
        int scanEnd = Math.Max(begin, Math.Min(end, totalPoseCount));

        // Maps each leaf Id to its slot in the tally arrays. If two leaves share an Id, the later
        // leaf's slot wins.
        var observers = new Dictionary<int, int>();
        for (int idx = 0; idx < leaves.Count; idx++)
        {
            observers[leaves[idx].Id] = idx;
        }

        var stopwatch = Stopwatch.StartNew();
        // The revision taken here is compared with the revision at the end, and the difference is
        // reported as property reads. The generation is captured so the scan can stop as soon as
        // the inspecting slot changes underneath it.
        int baseVersion = PropertyRevision;
        int since = InspectingSlotGeneration;
        int poseCount = 0;
        int touchedStepNum = 0;
        int firstTouchedStepIndex = 0;
        int lastTouchedStepIndex = 0;
        double travelSeconds = 0d;

        // The callbacks are, in order: a cancel check, a stale-generation check, a per-step tally
        // and a per-pose-range counter. Whatever `ScanStripRange` returns is taken as whether the
        // scan completed.
        bool scanComplete = ScanStripRange(
            clStrip,
            begin,
            scanEnd,
            () => cancellation.IsCancellationRequested,
            () => InspectingSlotGeneration != since,
            (step, touched) =>
            {
                // Travel time counts every step, touched or not, before untouched steps are
                // dropped. This is why the seconds remainder can include idle travel while the
                // step remainder cannot.
                travelSeconds += step.StepDuration.TotalSeconds;
                if (!touched)
                {
                    return;
                }

                if (touchedStepNum == 0)
                {
                    firstTouchedStepIndex = step.StepIndex;
                }
                lastTouchedStepIndex = step.StepIndex;
                touchedStepNum++;

                // Values are resolved in the order of `compiled.Keys` because `Classify` reads
                // them by position.
                var keys = compiled.Keys;
                var values = new double[keys.Count];
                for (int idx = 0; idx < keys.Count; idx++)
                {
                    values[idx] = ResolveStepPropertyValue(StepPropertyAccessDictionary, keys[idx], step);
                }

                // A touched step that classifies to no leaf, or to a leaf not in the map, stays in
                // `touchedStepNum`. It then shows up only in the unclassified remainder.
                int? leafId = compiled.Classify(values, out _);
                if (leafId is null || !observers.TryGetValue(leafId.Value, out int slot))
                {
                    return;
                }

                leafValues[slot]++;
                leafSteps[slot] += step.StepDuration.TotalSeconds;
                if (leafFirstIndices[slot] == -1)
                {
                    leafFirstIndices[slot] = step.StepIndex;
                }
            },
            (poseBegin, poseEnd) => poseCount += poseEnd - poseBegin);
        // If the strip now holds fewer poses than the scan reached, it shrank during the scan. The
        // result is then marked incomplete.
        if (clStrip.StripPosesCount < Math.Min(scanEnd, totalPoseCount))
        {
            scanComplete = false;
        }
        return BuildScan(
            scanEnd, poseCount, touchedStepNum, travelSeconds, firstTouchedStepIndex, lastTouchedStepIndex, stopwatch.Elapsed.TotalSeconds, PropertyRevision - baseVersion, scanComplete);

        StepColorTreeScan BuildScan(int reachedIndex, int poses, int touchedSteps, double seconds, int firstTouched, int lastTouched, double elapsedSeconds, int propertyReads, bool complete)
        {
            // The record takes the leaves as rows; steps and seconds that reached no leaf are the remainder.
            var scanLeaves = leaves.Select((leaf, idx) => new StepColorTreeScanLeaf(leaf.Id, leafValues[idx], leafSteps[idx], leafFirstIndices[idx])).ToList();
            // Example: 12 touched steps with leaf counts 5 and 4 leave 3 unclassified steps. The
            // seconds remainder subtracts only leaf seconds from all travel, so untouched steps'
            // time stays in it. The last count is poses minus touched steps.
            return new(
                begin, reachedIndex, touchedSteps, scanLeaves, touchedSteps - leafValues.Sum(), seconds - leafSteps.Sum(), 0, poses - touchedSteps, elapsedSeconds, propertyReads, complete);
        }
    }

    #endregion

    /// <summary>
    /// Binds the compiled tree to the property-access dictionary that is current at the time of the
    /// call.
    /// </summary>
    public StepColorTreeHoldingReader NewStepColorTreeHoldingReader(CompiledStepColorTree compiled)
    {
        return new(compiled, StepPropertyAccessDictionary);
    }

    #region 지정 단계 색상 트리 계산

    /// <summary>
    /// Classifies one step and records the visited nodes in `walk`. A null tree or step gives a NaN
    /// result with no message. While a holding read is active (HoldingDepth above zero), it refuses
    /// with a catalog message instead of evaluating.
    /// </summary>
    public StepColorTreeTrace ReadStepColorTreeTrace(CompiledStepColorTree compiled, MachiningStep step)
    {
        var walk = new List<CompiledStepColorTree.Visit>();
        if (compiled is null || step is null)
        {
            return new(null, double.NaN, [], walk, null);
        }

        if (HoldingDepth > 0)
        {
            return new(null, double.NaN, [], walk, Catalog.TraceInsideHoldingRead);
        }

        // Values start as NaN. If resolving throws partway, the keys that were not reached still
        // read NaN in the returned trace.
        var keys = compiled.Keys;
        var leafSinceWalk = new double[keys.Count];
        Array.Fill(leafSinceWalk, double.NaN);
        // Raising the depth here makes any nested trace started during evaluation hit the guard
        // above. The finally block lowers it again even on exceptions.
        HoldingDepth++;
        try
        {
            var propertyAccess = StepPropertyAccessDictionary;
            for (int idx = 0; idx < keys.Count; idx++)
            {
                leafSinceWalk[idx] = ResolveStepPropertyValue(propertyAccess, keys[idx], step);
            }

            int? selected = compiled
                .Classify(leafSinceWalk, walk, out double touchedStepNum);
            return new(selected, touchedStepNum, leafSinceWalk, walk, null);
        }
        catch (Exception ex)
        {
            return new(null, double.NaN, leafSinceWalk, walk, $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            HoldingDepth--;
        }
    }

    #endregion

    /// <summary>
    /// Rebuilds the user step variable snapshot from a copy of the project's list. Entries with a
    /// null or empty key are skipped. Built-in keys are recorded once and skipped. For a repeated
    /// key, the first entry is kept and each later occurrence is added to `duplicateKeys`, so a key
    /// given three times is listed twice.
    /// </summary>
    private void ReloadStepVariables()
    {
        var variables = MachiningProject?.StepVariableList?.ToList() ?? [];
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<StepVariable>();
        var duplicateKeys = new List<string>();
        var builtInOverrideKeys = new List<string>();
        foreach (var variable in variables)
        {
            if (string.IsNullOrEmpty(variable?.Key))
            {
                continue;
            }

            if (StepPresentCatalog.IsBuiltInKey(variable.Key))
            {
                if (!builtInOverrideKeys.Contains(variable.Key))
                {
                    builtInOverrideKeys.Add(variable.Key);
                }

                continue;
            }

            if (!seenKeys.Add(variable.Key))
            {
                duplicateKeys.Add(variable.Key);
                continue;
            }
            unique.Add(variable);
        }

        // Keys that are CLR property names and also reserved are collected with a message. They
        // stay in `unique` and are still compiled.
        var invalidKeys = unique
            .Where(static v => StepPropertyKeyRules.IsClrPropertyName(v.Key) && CommonStepProperties.IsReserved(v.Key))
            .Select(static v => (Key: v.Key, Reserved: $"사용자 단계 속성 '{v.Key}'(은)는 이미 예약된 단계 속성 또는 단계를 제시함yon로, 해당 단계 속성 식에서 제시되지 않습니다."))
            .ToList();

        // Bodies are compiled together, and the results line up with `unique` by index. If the
        // compiler throws, every variable gets the same single error and none of them compiles.
        IReadOnlyList<StepVariableCompiler.Result> results;
        try
        {
            results = StepVariableCompiler.Compile(unique.Select(static v => v.Body).ToList(), ScriptOptions, Hi.Scripting.ScriptingPolicy.Current.StepFormula);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "사용자 단계 속성 식 파악 중 예외가 발생했습니다.");
            var error = new StepVariableCompiler.Error(0, 0, "", $"식 파악에 실패했습니다: {ex.Message}");
            results = unique.Select(v => new StepVariableCompiler.Result(v.Body, null, [error])).ToList();
        }

        var computed = new List<UserStepVariable>();
        var errors = new List<(string Key, IReadOnlyList<StepVariableCompiler.Error> Errors)>();
        // A variable with a compiled function becomes a user variable. Name defaults to the key,
        // and Format defaults to "F3", which is fixed-point with three decimals. Any other
        // variable is kept with its errors for reporting.
        for (int i = 0; i < unique.Count; i++)
        {
            var variable = unique[i];
            var result = results[i];
            if (result.Func is not null)
            {
                computed.Add(new(
                    variable.Key,
                    string.IsNullOrEmpty(variable.Name) ? variable.Key : variable.Name,
                    variable.Unit,
                    string.IsNullOrEmpty(variable.Format) ? "F3" : variable.Format,
                    result.Func));
            }
            else
            {
                errors.Add((variable.Key, result.Errors));
            }
        }

        // Publishes the whole snapshot in one volatile write, so readers using `Volatile.Read` see
        // either the old snapshot or the new one. `seenKeys` holds every non-built-in key,
        // including keys that failed to compile.
        Volatile.Write(ref _userStepVariables, new(
            computed,
            seenKeys,
            builtInOverrideKeys,
            duplicateKeys,
            invalidKeys,
            errors));
    }

    /// <summary>
    /// Adds one accessor per compiled user variable. `TryAdd` leaves an existing entry for the same
    /// key in place. The display name is used for both name fields of the attribute.
    /// </summary>
    private void ApplyUserStepVariables(ConcurrentDictionary<string, PropertyAccess<MachiningStep>> access)
    {
        var userVariables = Volatile.Read(ref _userStepVariables);
        foreach (var variable in userVariables.Variables)
        {
            var key = variable.Key;
            var compiled = variable.Function;
            access.TryAdd(key, new UserStepPropertyAccess(new PresentAttribute(variable.Name, variable.Name, variable.Unit, variable.Format), step =>
            {
                try
                {
                    return compiled(step);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "사용자 단계 속성 '{Key}' 값 계산에 실패했습니다.", key);
                    return null;
                }
            }));
        }
    }

    /// <summary>
    /// True for keys in either the valid or the invalid user-variable snapshot, so failed or
    /// rejected variables still count as user-defined. Null is always false.
    /// </summary>
    private bool IsUserStepVariable(string? key)
    {
        if (key is null)
        {
            return false;
        }

        return Volatile.Read(ref _userStepVariables).Keys.Contains(key) ||
               Volatile.Read(ref _invalidUserStepVariables).Keys.Contains(key);
    }

    /// <summary>
    /// Sends one warning per ignored built-in key, per duplicate, per failed variable and per
    /// unregistered import. Nothing is sent when there is no progress sink.
    /// </summary>
    private void ReportUserStepVariableState(IProgress<IMessage>? messageProgress)
    {
        if (messageProgress is null)
        {
            return;
        }

        var userVariables = Volatile.Read(ref _userStepVariables);
        foreach (var ignored in userVariables.Ignored)
        {
            MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableIgnored, $"단계 속성 무시: '{ignored}'(은)는 내장 단계 속성과 동일한 단어라 무시되었습니다.");
        }
        foreach (var duplicate in userVariables.Duplicates)
        {
            MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableDuplicated, $"단계 속성 중복: '{duplicate}'(은)가 여러 번 지정되어 해당 지정의 마지막 지정이 적용되었습니다.");
        }
        foreach (var failed in userVariables.Errors)
        {
            var key = failed.Key;
            var errors = failed.Errors;
            // For a failed variable, unsafe content outranks resource limits, and resource limits
            // outrank ordinary errors. Only one warning is sent per variable.
            if (errors.Any(static e => e.IsUnsafe))
            {
                MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableBlocked, $"단계 속성 차단: '{key}'에 안전하지 않은 요소(네트워크/파일 등 외부 I/O·리플렉션/DLL 로드·프로세스·런타임)가 포함되어 단계 속성이 제외되었습니다.");
            }
            else if (errors.Any(static e => e.IsResourceExceeded))
            {
                // Lists distinct resource messages, at most 10. A suffix is added when more than
                // 10 exist, for example 12 distinct messages show 10 plus the suffix.
                var names = errors.Where(static e => e.IsResourceExceeded).Select(static e => e.Message).Distinct().ToList();
                var names2 = string.Join(", ", names.Take(10)) + (names.Count > 10 ? Catalog.TruncatedNamesSuffix : Constants.NoSuffix);
                MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableExcluded, $"단계 속성 제외: '{key}'에 리ソース 제한(허용/명령 수/실행시간/depth/크기)을 초과한 요소({names2})가 포함되어 단계 속성이 제외되었습니다.");
            }
            else
            {
                // Shows the first 3 errors joined by the separator, plus a suffix when there are
                // more.
                var detail = string.Join(Constants.ErrorSeparator, errors.Take(3)) + (errors.Count > 3 ? Catalog.TruncatedErrorsSuffix : Constants.NoSuffix);
                MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableError, $"단계 속성 오류: '{key}'의 식 파악에 실패했습니다.{detail}");
            }
        }
        foreach (var unregisteredImport in userVariables.UnregisteredImports)
        {
            var key = unregisteredImport.Key;
            var unregisteredTypes = unregisteredImport.UnregisteredTypes;
            MessageUtil.ConfigurationWarningFmt(messageProgress, Catalog.StepVariableReferenceUnregistered, $"단계 속성 외부 참조 불충분: '{key}'가 외부 {unregisteredTypes}(을)를 참조하지만 {unregisteredTypes}가 스크립트 평가 컨텍스트에 사전에 등록되어 있지 않습니다.");
        }
    }

    /// <summary>
    /// Runs under the edit lock so that reloading, reporting and invalidation are not interleaved
    /// with other definition edits. The reported-message markers for the current keys are cleared
    /// before reporting, so their messages count as unreported again. Reports go to the given sink,
    /// or to the shell when none is given.
    /// </summary>
    public void RefreshStepVariables(IProgress<IMessage>? messageProgress = null)
    {
        lock (StepDefinitionEditLock)
        {
            ReloadStepVariables();
            ReloadInvalidUserStepVariables();
            foreach (var key in Volatile.Read(ref _userStepVariables).Keys)
            {
                _reportedMessageKeys.TryRemove(Catalog.UserStepVariableMessagePrefix + key, out _);
            }
            foreach (var key in Volatile.Read(ref _invalidUserStepVariables).Keys)
            {
                _reportedMessageKeys.TryRemove(Catalog.InvalidStepVariableMessagePrefix + key, out _);
            }
            var progress = WrapMessageProgress(messageProgress ?? ShellProgress);
            ReportUserStepVariableState(progress);
            ReportInvalidUserStepVariableState(progress);
            InvalidateStepProperties(true);
            NotifyStepDefinitionChanged();
        }
    }

    /// <summary>
    /// Set at the start of every estimate or failure, so it can hold an in-progress result.
    /// </summary>
    public SetupAngleOnlineResult LastSetupAngleOnlineResult
    {
        get
        {
            return _lastSetupAngleOnlineResult;
        }
        private set
        {
            _lastSetupAngleOnlineResult = value;
        }
    }

    /// <summary>
    /// An arming counts as armed while the slot is non-null. Observation, completion, restart,
    /// expiry or disarming clears it.
    /// </summary>
    public bool IsSetupAngleEstimationArmed
    {
        get
        {
            return Volatile.Read(ref _setupAngleArming) != null;
        }
    }

    /// <summary>
    /// A null request throws. Unavailability or an invalid request sends an error and leaves any
    /// current arming untouched. The pose count, run count and live flag are captured for later
    /// restart and expiry checks.
    /// </summary>
    public void ArmSetupAngleEstimation(SetupAngleOnlineRequest request, IProgress<IMessage>? messageProgress)
    {
        ArgumentNullException.ThrowIfNull(request, Catalog.RequestParamName);
        string? unavailableReason = GetSetupAngleUnavailableReason();
        if (unavailableReason != null)
        {
            if (messageProgress != null)
            {
                MessageUtil.SystemErrorFmt(messageProgress, Catalog.SetupAngleUnavailable, FormattableStringFactory.Create(Catalog.SetupAngleUnavailableFormat, unavailableReason));
            }
            return;
        }

        if (!ValidateSetupAngleRequest(request, messageProgress))
        {
            return;
        }

        int poseCount = ClStrip?.StripPosesCount ?? 0;
        bool isRunLive = PacePlayer.IsRunLive;
        int toolId = request.ToolId;
        // A negative tool id during a live run adopts the running tool, but only if the tool house
        // knows that tool. Otherwise the requested id is kept.
        if (toolId < 0 && isRunLive)
        {
            int currentToolId = MachiningActRunner?.StateActRunner?.ToolId ?? 0;
            if (MachiningToolHouse?.ContainsKey(currentToolId) ?? false)
            {
                toolId = currentToolId;
            }
        }

        var armed = new SetupAngleArming(request, toolId, poseCount, messageProgress, PacePlayer.RunCount, isRunLive);
        // The exchange replaces any earlier arming atomically. The replaced arming gets a warning.
        var previous = Interlocked.Exchange(ref _setupAngleArming, armed);
        if (previous != null && messageProgress != null)
        {
            MessageUtil.SystemWarningFmt(messageProgress, Catalog.SetupAngleRearmed, FormattableStringFactory.Create(Catalog.SetupAngleRearmedFormat, previous.Tracker.ToolId, previous.Tracker));
        }
        if (messageProgress != null)
        {
            MessageUtil.SystemProgressFmt(messageProgress, Catalog.SetupAngleArmed, FormattableStringFactory.Create(Catalog.SetupAngleArmedFormat, toolId, request.ContactSeconds, poseCount, request.ShotRelFile));
        }
    }

    /// <summary>
    /// Clears the slot and reports on the given sink, or on the arming's own sink when none is
    /// given. Nothing is reported if no arming was present.
    /// </summary>
    public void DisarmSetupAngleEstimation(IProgress<IMessage>? messageProgress)
    {
        var disarmed = Interlocked.Exchange(ref _setupAngleArming, null);
        if (disarmed != null)
        {
            var progress = messageProgress ?? disarmed.Progress;
            if (progress == null)
            {
                return;
            }
            MessageUtil.SystemProgressFmt(progress, Catalog.SetupAngleDisarmed, FormattableStringFactory.Create(Catalog.SetupAngleDisarmedFormat, disarmed.Request.ToolId, disarmed.Tracker));
        }
    }

    /// <summary>
    /// An arming that has already seen contact is abandoned, not restarted. Otherwise it is
    /// replaced by a fresh arming with the same request, tool, run count and live flag, and a pose
    /// count of 0.
    /// </summary>
    private void RestartSetupAngleEstimation()
    {
        var armed = Volatile.Read(ref _setupAngleArming);
        if (armed == null)
        {
            return;
        }

        if (armed.Tracker.HasContact)
        {
            // The compare-exchange only succeeds if no other path swapped the slot first. When it
            // loses, this call does nothing.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _setupAngleArming, null, armed), armed))
            {
                var abandonProgress = armed.Progress;
                if (abandonProgress == null)
                {
                    return;
                }
                MessageUtil.SystemWarningFmt(abandonProgress, Catalog.SetupAngleAbandoned, FormattableStringFactory.Create(Catalog.SetupAngleAbandonedFormat, armed.Request.ToolId, armed.Tracker));
            }
            return;
        }

        var rearmed = new SetupAngleArming(armed.Request, armed.Tracker.ToolId, 0, armed.Progress, armed.RunCount, armed.IsRunLive);
        if (ReferenceEquals(Interlocked.CompareExchange(ref _setupAngleArming, rearmed, armed), armed))
        {
            var progress = armed.Progress;
            if (progress == null)
            {
                return;
            }
            MessageUtil.SystemProgressFmt(progress, Catalog.SetupAngleRestarted, FormattableStringFactory.Create(Catalog.SetupAngleRestartedFormat, armed.Request.ToolId, armed.Request.ContactSeconds));
        }
    }

    /// <summary>
    /// The form `!(x &gt; 0)` also rejects NaN, and the infinity check rejects +∞. For sample
    /// flags, None is accepted. Any other value must include at least one force or moment bit.
    /// </summary>
    private static bool ValidateSetupAngleRequest(SetupAngleOnlineRequest request, IProgress<IMessage>? messageProgress)
    {
        if (string.IsNullOrWhiteSpace(request.ShotRelFile))
        {
            if (messageProgress != null)
            {
                MessageUtil.SystemError(messageProgress, Catalog.SetupAngleShotFileMissing, Catalog.SetupAngleShotFileMissingText);
            }
            return false;
        }

        if (!(request.ContactSeconds > 0d) || double.IsInfinity(request.ContactSeconds))
        {
            if (messageProgress != null)
            {
                MessageUtil.SystemErrorFmt(messageProgress, Catalog.SetupAngleContactSecondsInvalid, FormattableStringFactory.Create(Catalog.SetupAngleContactSecondsInvalidFormat, request.ContactSeconds));
            }
            return false;
        }

        if (request.SampleFlags != Hi.MillingForces.Fittings.SampleFlag.None
            && (request.SampleFlags & (Hi.MillingForces.Fittings.SampleFlag.ForceX | Hi.MillingForces.Fittings.SampleFlag.ForceY
                | Hi.MillingForces.Fittings.SampleFlag.ForceZ | Hi.MillingForces.Fittings.SampleFlag.MomentX
                | Hi.MillingForces.Fittings.SampleFlag.MomentY | Hi.MillingForces.Fittings.SampleFlag.MomentZ)) == 0)
        {
            if (messageProgress != null)
            {
                MessageUtil.ConfigurationErrorFmt(messageProgress, Catalog.SetupAngleSampleFlagsInvalid, FormattableStringFactory.Create(Catalog.SetupAngleSampleFlagsInvalidFormat, request.SampleFlags));
            }
            return false;
        }

        return true;
    }

    private void ObserveSetupAnglePos(ClStripPos pos) => ObserveSetupAngleStep(pos.MachiningStep);

    /// <summary>
    /// Only a finished run expires the arming; an interrupted run leaves it armed.
    /// </summary>
    private void ExpireSetupAngleAtRunEnd(bool finished)
    {
        if (finished)
        {
            ExpireSetupAngleEstimation(PacePlayer.RunCount);
        }
    }

    /// <summary>
    /// The tracker decides when enough contact has been seen. After that, the compare-exchange lets
    /// exactly one caller retire the arming and dispatch the estimation job.
    /// </summary>
    private void ObserveSetupAngleStep(MachiningStep step)
    {
        var armed = Volatile.Read(ref _setupAngleArming);
        if (armed == null || step == null)
        {
            return;
        }

        bool touched = step.IsTouched;
        if (!armed.Tracker.Observe(step.StepIndex, step.ToolId, touched, step.StepDuration))
        {
            return;
        }

        if (!ReferenceEquals(Interlocked.CompareExchange(ref _setupAngleArming, null, armed), armed))
        {
            return;
        }

        var tracker = armed.Tracker;
        var progress = armed.Progress;
        if (progress != null)
        {
            MessageUtil.SystemProgressFmt(progress, Catalog.SetupAngleContactObserved, FormattableStringFactory.Create(Catalog.SetupAngleContactObservedFormat, tracker.ResolvedToolId, tracker.Accumulated.TotalSeconds, step.StepIndex, tracker.FirstStepIndex, tracker.LastStepIndex, tracker.TouchedStepNum));
        }

        // If the pace player is busy, a warning is sent and the estimation is dropped. The slot is
        // already cleared, so nothing retries it.
        if (!PacePlayer.TryRunAtPacePoint(new SetupAngleEstimationJob(this, armed), CancellationToken.None, out Task estimation, true))
        {
            var busyProgress = armed.Progress;
            if (busyProgress == null)
            {
                return;
            }
            MessageUtil.SystemWarningFmt(busyProgress, Catalog.SetupAnglePaceBusy, FormattableStringFactory.Create(Catalog.SetupAnglePaceBusyFormat, tracker.ResolvedToolId, tracker.ResolvedToolId, armed.Request.ContactSeconds, armed.Request.ShotRelFile));
            return;
        }

        // A faulted estimation that was not a cancellation sends a failure warning on the arming's
        // sink.
        estimation.ContinueWith(task =>
        {
            if (task.IsFaulted && task.Exception != null && !IsCancellation(task.Exception))
            {
                WarnSetupAngleEstimationFailed(armed.Progress, tracker.ResolvedToolId);
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// An aggregate counts as cancellation only if it has inner exceptions and every one of them is
    /// a cancellation. One cancellation plus one IOException counts as a failure.
    /// </summary>
    private static bool IsCancellation(Exception ex)
    {
        if (ex is OperationCanceledException)
        {
            return true;
        }

        if (ex is AggregateException aggregate)
        {
            return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(static inner => inner is OperationCanceledException);
        }

        return false;
    }

    private static void WarnSetupAngleEstimationFailed(IProgress<IMessage>? messageProgress, int toolId)
    {
        if (messageProgress != null)
        {
            MessageUtil.SystemWarningFmt(messageProgress, Catalog.SetupAngleEstimationFailed, FormattableStringFactory.Create(Catalog.SetupAngleEstimationFailedFormat, toolId));
        }
    }

    /// <summary>
    /// Expires when a later run has ended, or when the arming was made during a live run and that
    /// same run ends. For example, armed at run 4 while idle: the end of run 4 keeps it, and the
    /// end of run 5 expires it.
    /// </summary>
    private void ExpireSetupAngleEstimation(long runCount)
    {
        var armed = Volatile.Read(ref _setupAngleArming);
        if (armed == null)
        {
            return;
        }

        if (!(runCount > armed.RunCount || armed.IsRunLive && runCount == armed.RunCount)
            || !ReferenceEquals(Interlocked.CompareExchange(ref _setupAngleArming, null, armed), armed))
        {
            return;
        }

        var progress = armed.Progress;
        if (progress == null)
        {
            return;
        }
        MessageUtil.SystemWarningFmt(progress, Catalog.SetupAngleExpired, FormattableStringFactory.Create(Catalog.SetupAngleExpiredFormat, armed.Request.ToolId, armed.Request.ContactSeconds, armed.Tracker));
    }

    /// <summary>
    /// Refuses when the pace player is locked by a different thread, or when estimation is
    /// unavailable. Each refusal goes through `FailSetupAngle`, so the last result still records
    /// it. A null request maps to tool id -1.
    /// </summary>
    public SetupAngleOnlineResult EstimateSetupAngleByFirstContact(SetupAngleOnlineRequest request, int fromStepIndex, IProgress<IMessage>? messageProgress, CancellationToken cancellationToken)
    {
        if (PacePlayer.IsLocked && !PacePlayer.IsOnPlayerThread)
        {
            if (messageProgress != null)
            {
                MessageUtil.SystemError(messageProgress, Catalog.SetupAngleLocked, Catalog.SetupAngleLockedText);
            }
            return FailSetupAngle(request, Catalog.SetupAngleLockedReason);
        }

        string? unavailableReason = GetSetupAngleUnavailableReason();
        if (unavailableReason != null)
        {
            if (messageProgress != null)
            {
                MessageUtil.SystemErrorFmt(messageProgress, Catalog.SetupAngleUnavailable, FormattableStringFactory.Create(Catalog.SetupAngleUnavailableFormat, unavailableReason));
            }
            return FailSetupAngle(request, Catalog.SetupAngleUnavailableReason);
        }

        return EstimateSetupAngle(request, request?.ToolId ?? -1, fromStepIndex, messageProgress, cancellationToken);
    }

    /// <summary>
    /// Builds an empty result that carries only the request, stores it as the last result, and
    /// closes it with the reason.
    /// </summary>
    internal SetupAngleOnlineResult FailSetupAngle(SetupAngleOnlineRequest request, string reason)
    {
        var result = new SetupAngleOnlineResult { Request = request };
        LastSetupAngleOnlineResult = result;
        return Done(result, reason);
    }

    /// <summary>
    /// The estimate may hand back a pending physics recompute, which runs after the estimate
    /// returns. A failure there marks the result and is rethrown. Cancellation passes through
    /// without marking.
    /// </summary>
    private SetupAngleOnlineResult EstimateSetupAngle(SetupAngleOnlineRequest request, int toolId, int fromStepIndex, IProgress<IMessage>? messageProgress, CancellationToken cancellationToken)
    {
        var result = EstimateSetupAngle(request, toolId, fromStepIndex, messageProgress, cancellationToken, out var recompute);
        if (recompute == null)
        {
            return result;
        }

        try
        {
            RunSetupAngleRecompute(recompute);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MarkRecomputeFailed(result, ex);
            throw;
        }

        return OverlayAndDiagnose(result, recompute.Outcome, messageProgress);
    }

    /// <summary>
    /// The reason text includes the delta that was already applied, formatted with the catalog
    /// angle format.
    /// </summary>
    private void MarkRecomputeFailed(SetupAngleOnlineResult result, Exception ex)
    {
        result.Recompute = Recompute(StepPhysicsRecomputeOutcome.Failed);
        Done(result, Catalog.RecomputeFailedPrefix + result.AppliedDelta_deg.ToString(Catalog.AngleFormat) + Catalog.RecomputeFailedMiddle + ex.Message + Catalog.RecomputeFailedSuffix);
    }

    /// <summary>
    /// The result is stored as the last result before any work, so observers can see it in
    /// progress. A cancellation before the angle is applied records the canceled reason and is
    /// rethrown. After the angle is applied, a cancellation propagates without that reason.
    /// </summary>
    private SetupAngleOnlineResult EstimateSetupAngle(SetupAngleOnlineRequest request, int toolId, int fromStepIndex, IProgress<IMessage>? messageProgress, CancellationToken cancellationToken, out PendingStepPhysicsRecompute? recompute)
    {
        recompute = null;
        ArgumentNullException.ThrowIfNull(request, Catalog.RequestParamName);
        var result = new SetupAngleOnlineResult { Request = request };
        LastSetupAngleOnlineResult = result;
        try
        {
            return RunSetupAngleOnline(result, toolId, fromStepIndex, messageProgress, cancellationToken, out recompute);
        }
        catch (Exception ex) when (!result.Applied && IsCancellation(ex))
        {
            Done(result, Catalog.SetupAngleCanceledReason);
            throw;
        }
    }
}
