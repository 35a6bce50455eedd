/*
 * Rebuilds machining state from a recorded NC result so it can be reviewed, and keeps the project
 * from being edited while that review or an NC session is active. ReplayNcResultSteps reads
 * recorded CL positions and step rows in batches of 1024 steps into ClStrip, so that strip index
 * equals step index. For each step it attaches a MachiningStep to the strip position and writes
 * the step to the physics channels and the tool stress high-water mark. LoadNcResultWct must run
 * after replay, because it checks the workpiece mesh by SHA-256 and then rebinds the stored node
 * attachments to strip positions that already exist. LoadNcResultWct and LoadNcLuggage store their
 * outcome as a state on the review and do not throw. The TryReadReview methods turn review
 * failures into false, and the other members block project changes and drain edits that are still
 * in progress, guarded by projectEditLock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Hi.Common.PathUtils;
using Hi.CutterLocations.ClStrips;
using Hi.NcParsers;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.Physics;
using Hi.Milling.Engagements;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Machining;
using Hi.Cbtr;
using System.IO;
using Hi.SqliteUtils;

namespace Hi.MachiningProcs;

public partial class LocalProjectService : IProjectService, IMachiningProjectGetter, IMachiningService, IGetMachiningEquipment, IStepPropertyAccessHost, IDisposable
{
    /// <summary>
    /// 从 NC 结果读取刀位点与加工步，按每批 1024 步追加到 <see cref="ClStrip"/>，
    /// 并把各步的简报写入物理通道。
    /// </summary>
    private void ReplayNcResultSteps(NcResultReview review, CancellationToken cancellationToken, IProgress<IMessage> progress) {
        SqliteNcResultReader reader = review.Reader;
        ClStrip strip = ClStrip ?? throw new InvalidOperationException(ala.atx.adw());
        StepPhysicsChannels channels = MachiningActRunner.StepPhysicsChannels;
        StepPhysicsChannelReader channelReader = MachiningActRunner.StepPhysicsChannelReader;
        (int, int)? stepIndexRange = reader.StepIndexRange;
        // Both bounds of the range are inclusive: the overlap test in hasSteps and the fillBatch
        // test against batchEnd both treat the second value as the last step index.
        if (stepIndexRange is (int firstStepIndex, int lastStepIndex)) {
            review.FirstStepIndex = firstStepIndex;
            review.LastStepIndex = lastStepIndex;
        }
        // The batch loop reads this enumerator only once and in order, so positions are expected
        // in ascending step order; a position whose StepIndex is below the current batch start is
        // skipped without being stored or counted.
        using var positions = reader.EnumerateClStripPositions(0, int.MaxValue).GetEnumerator();
        bool hasPosition = positions.MoveNext();
        // firstIndex is the earlier of the first recorded position and the first step in the
        // range; for example, a first position at step 5 and a range starting at 3 give 3.
        int firstIndex = Math.Min(hasPosition ? positions.Current.StepIndex : int.MaxValue,
            stepIndexRange is (int rangeFirst, _) ? rangeFirst : int.MaxValue);
        // With no positions and no step range there is nothing to replay, and ClStrip is left
        // untouched.
        if (firstIndex == int.MaxValue) {
            return;
        }
        dvec3d_t? firstCl = hasPosition ? positions.Current.ProgramCl : null;
        // The strip is still filled from index 0, even when the result starts later, so a nonzero
        // offset means the leading entries are padding; that is why it triggers the warning below.
        review.StripOffset = firstIndex;
        if (firstIndex > 0 && progress != null) {
            MessageUtil.SystemWarningFmt(progress, ala.atx.adX(),
                FormattableStringFactory.Create(ala.atx.adx(), firstIndex, firstIndex), null);
        }
        Dictionary<int, dvec3d_t> batchCls = new(1024); // 本批：步号 → CL 点
        Dictionary<int, StepBrief> batchBriefs = new(1024);
        Dictionary<int, NcResultStepRow> batchRows = new(1024);
        List<ValueTuple<object?, dvec3d_t?>> batchItems = new(1024);
        List<NcResultStepRow> emptyRows = [];
        List<MachiningStepRecord> emptySteps = [];
        MachiningToolHouse? toolHouse = MachiningToolHouse;
        int progressCounter = 0;
        // The loop has no condition; it ends only through the return when a batch would hold no
        // steps, or through cancellation or an exception.
        for (int batch = 0;; batch++) {
            cancellationToken.ThrowIfCancellationRequested();
            int batchBegin = batch * 1024;          // 批起始（含）
            int batchEnd = batchBegin + 1024;       // 批结束（不含）
            batchCls.Clear();
            int lastPositionIndex = -1;
            // If two positions share a step index, the later CL point overwrites the earlier one
            // in batchCls, but each of them still increments PositionCount.
            while (hasPosition && positions.Current.StepIndex < batchEnd) {
                if (positions.Current.StepIndex >= batchBegin) {
                    batchCls[positions.Current.StepIndex] = positions.Current.ProgramCl;
                    lastPositionIndex = positions.Current.StepIndex;
                    review.PositionCount++;
                }
                hasPosition = positions.MoveNext();
            }
            // The batch overlaps the range when it starts at or before the range end and ends
            // after the range start; for example, with range 1000..1500, batches 0 and 1 overlap
            // and batch 2, starting at 2048, does not.
            bool hasSteps = stepIndexRange is (int rangeBegin, int rangeEnd) && batchBegin <= rangeEnd && batchEnd > rangeBegin;
            List<NcResultStepRow> rows = emptyRows;
            // If there are no steps, rows stays the shared emptyRows list, which is only ever read
            // here.
            var steps = hasSteps ? reader.FindMachiningSteps(batchBegin, batchEnd, true, out rows) : emptySteps;
            int lastRowIndex = rows.Count > 0 ? rows[^1].StepIndex : -1;
            // 仍有后续位置或步范围超出本批时，整批填满
            bool fillBatch = hasPosition || stepIndexRange is (_, int rangeLast) && rangeLast >= batchEnd;
            // Worked example: the last position is at 2050 and the range ends at 2040. In batch 2
            // (2048..3071) no positions remain and 2040 < 3072, so batchLast is 2050 and three
            // items are added. In the next batch both indices are -1, so the check below returns.
            int batchLast = fillBatch ? batchEnd - 1 : Math.Max(lastPositionIndex, lastRowIndex);
            // This is reached only when neither positions nor range steps are left for this batch.
            if (batchLast < batchBegin) {
                return;
            }
            batchItems.Clear();
            for (int index = batchBegin; index <= batchLast; index++) {
                // Steps before firstIndex reuse firstCl, so the leading padding has a position;
                // gaps after firstIndex get a null CL. For example, if firstIndex is 3 and its CL
                // is P, then indices 0 to 2 get P.
                batchItems.Add((null, batchCls.TryGetValue(index, out dvec3d_t cl) ? cl : index < firstIndex ? firstCl : null));
            }
            // Each batch appends one contiguous run, and the start index it reports must equal
            // batchBegin. This keeps strip index equal to step index, and it holds only if ClStrip
            // is empty when replay begins.
            int appendedStart = strip.AddRange(batchItems);
            if (appendedStart != batchBegin) {
                throw new InvalidOperationException(
                    $"{ala.atx.adY()}{batchBegin}{ala.atx.ady()}{appendedStart}{ala.atx.aL()}");
            }
            // Briefs and rows are loaded only for batches that contain step records, because they
            // are only used to fill those steps.
            if (steps.Count != 0) {
                batchBriefs.Clear();
                foreach (StepBrief loadedBrief in reader.FindStepBriefs(batchBegin, batchEnd)) {
                    batchBriefs[loadedBrief.StepIndex] = loadedBrief;
                }
                batchRows.Clear();
                foreach (NcResultStepRow row in rows) {
                    batchRows[row.StepIndex] = row;
                }
                // The read lock keeps strip positions from being cleared while step states are
                // attached to them.
                strip.StripPosesClearLock.EnterReadLock();
                try {
                    foreach (MachiningStepRecord record in steps) {
                        int stepIndex = record.StepIndex;
                        // A step with no strip position is skipped completely: it is neither
                        // counted in StepCount nor written to the channels.
                        if (strip.GetStripPos(stepIndex, true) is not { } stripPos) {
                            continue;
                        }
                        StepBrief? stepBrief = batchBriefs.GetValueOrDefault(stepIndex);
                        SubstractionBrief substraction = record.SubstractionBrief;
                        // The same substraction local is passed by ref to the constructor and then
                        // to channels.Write, so the channels see any change the constructor makes.
                        MachiningStep step = new(this, stepIndex, record.Sentence, record.Motion, ref substraction, record.CollidedKeyPairs) { ActualTime = record.ActualTime };
                        IMachiningTool? tool = toolHouse == null ? null : record.Motion.GetMachiningTool(toolHouse);
                        // Without a brief the pin stays default and is never disposed; with a
                        // brief it is released in the finally block even if writing the channels
                        // throws.
                        MachiningSteps.StepBriefPin pin = stepBrief == null ? default
                            : MachiningSteps.MachiningStep.PinBriefs(stepIndex, stepBrief.MillingForceBrief, stepBrief.SeqPhysicsState);
                        try {
                            stripPos.State = step;
                            channels.Write(stepIndex, ref substraction, stepBrief?.MillingForceBrief, stepBrief?.SeqPhysicsState, tool);
                            // The high-water mark is updated only when MarkOf produces a mark for
                            // this step.
                            if (ToolStressHighWater.MarkOf(step, channelReader) is { } mark) {
                                MachiningActRunner.ToolStressHighWater.Observe(ref mark);
                            }
                        } finally {
                            if (stepBrief != null) {
                                pin.Dispose();
                            }
                        }
                        // A piece link is recorded only when the batch rows contain a row for this
                        // step.
                        if (batchRows.TryGetValue(stepIndex, out NcResultStepRow stepRow)) {
                            review.AddPieceStep(stepRow.PieceId, stepIndex);
                        }
                        review.StepCount++;
                        if (stepBrief != null) {
                            review.BriefCount++;
                        }
                    }
                } finally {
                    strip.StripPosesClearLock.ExitReadLock();
                }
                // The counter adds steps actually read, not strip positions, and keeps running
                // across batches until it reaches the interval.
                progressCounter += steps.Count;
                // Progress is reported at most once per ReviewProgressInterval() steps, counted across batches, so
                // large results don't flood the progress channel.
                if (progressCounter >= ReviewProgressInterval()) {
                    progressCounter = 0;
                    if (progress != null) {
                        MessageUtil.SystemProgressFmt(progress, ala.atx.adZ(),
                            FormattableStringFactory.Create(ala.atx.adz(), review.Directory, review.StepCount), null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 加载 NC 结果附带的坯料网格文件：校验 SHA-256，读取节点附签并重新绑定到刀位条。
    /// 结果记入 <see cref="NcResultReview.WctState"/>。
    /// </summary>
    private void LoadNcResultWct(NcResultReview review, IProgress<IMessage>? progress) {
        // With no mesh reference in the meta, the state is None and no file is touched.
        string? wctRelPath = review.Meta.WctRelPath;
        if (wctRelPath == null) {
            review.WctState = NcResultWctState.None;
            if (progress != null) {
                MessageUtil.SystemProgressFmt(progress, ala.atx.aEA(),
                    FormattableStringFactory.Create(ala.atx.aEa(), review.Directory), null);
            }
            return;
        }
        // wctPath is used only for messages and review.WctPath; every file access goes through
        // resolvedPath from PathPolicy.
        string wctPath = Path.GetFullPath(Path.Combine(review.Directory, wctRelPath));
        review.WctPath = wctPath;
        // If the policy refuses the path or the file is absent, the state becomes Missing and no
        // mesh is loaded.
        if (!PathPolicy.Current.TryResolve(review.Directory, wctRelPath, PathAccess.Read, progress, out string? resolvedPath) || !File.Exists(resolvedPath)) {
            review.WctState = NcResultWctState.Missing;
            if (progress != null) {
                MessageUtil.SystemWarningFmt(progress, ala.atx.aEB(),
                    FormattableStringFactory.Create(ala.atx.aEb(), wctPath), null);
            }
            return;
        }
        try {
            string actualSha256;
            using (var stream = File.OpenRead(resolvedPath)) {
                // The hash is written as lowercase hex, and the comparison below ignores case
                // anyway.
                actualSha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            // When the meta carries no hash, a fixed fallback text is used in the comparison in
            // its place.
            string expectedSha256 = review.Meta.WctSha256 ?? ala.atx.Cb();
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase)) {
                review.WctState = NcResultWctState.Mismatch;
                if (progress != null) {
                    MessageUtil.SystemWarningFmt(progress, ala.atx.aEC(),
                        FormattableStringFactory.Create(ala.atx.aEc(), wctPath, ShortenDigest(actualSha256), ShortenDigest(expectedSha256)), null);
                }
                return;
            }
            // The mesh loader gets a path relative to the project base directory, or to the
            // current directory when there is no project.
            string relativeWctPath = Path.GetRelativePath(MachiningProject?.BaseDirectory ?? Directory.GetCurrentDirectory(), Path.GetFullPath(resolvedPath));
            bool attachmentsFailed = false;
            long[]? attachments;
            // Failing to read attachments is not fatal: the mesh still loads without rebinding.
            // attachmentsFailed then suppresses the later message about missing attachments, since
            // a warning has already been sent.
            try {
                attachments = review.Reader.ReadNodeAttachments();
            } catch (Exception ex) when (ex is InvalidDataException or Microsoft.Data.Sqlite.SqliteException) {
                attachments = null;
                attachmentsFailed = true;
                if (progress != null) {
                    MessageUtil.SystemWarningFmt(progress, ala.atx.aED(),
                        FormattableStringFactory.Create(ala.atx.aEd(), review.Directory, ex.Message), ex);
                }
            }
            bool hasAttachments = attachments != null;
            bool loaded;
            if (!hasAttachments) {
                loaded = WorkpieceService.ReadMeshedGeom(relativeWctPath, progress);
            } else {
                (nint[] handles, CbtrPickable[] pickables, int orphanKeys) = ResolveAttachmentPickables(attachments!);
                // The local reference to the attachment array is dropped before the mesh load,
                // since only handles and pickables are needed from here on.
                attachments = null;
                CubeTreeRebindStats rebind = default;
                loaded = WorkpieceService.ReadMeshedGeom(relativeWctPath, handles, pickables, progress, ref rebind);
                // Rebind statistics are stored only when the load succeeds, so after a failed load
                // they keep their previous values.
                if (loaded) {
                    review.NodeRebind = rebind;
                    review.NodeRebindPositions = handles.Length;
                    review.NodeRebindOrphanKeys = orphanKeys;
                }
            }
            if (!loaded) {
                // A failed load is turned into an exception so that the outer catch sets the state
                // to Failed and sends the warning.
                throw new FileNotFoundException(ala.atx.aEE(), wctPath);
            }
            review.WctState = NcResultWctState.Loaded;
            if (progress != null) {
                MessageUtil.SystemProgressFmt(progress, ala.atx.aEe(),
                    FormattableStringFactory.Create(ala.atx.aEF(), wctPath), null);
            }
            if (!hasAttachments) {
                if (!attachmentsFailed && progress != null) {
                    MessageUtil.SystemProgressFmt(progress, ala.atx.aEf(),
                        FormattableStringFactory.Create(ala.atx.aEG(), wctPath), null);
                }
            } else {
                // NodeRebind was set in the loaded branch above whenever attachments existed, so
                // it has a value here.
                CubeTreeRebindStats stats = review.NodeRebind.Value;
                if (stats.Rebound > 0L) {
                    if (progress != null) {
                        MessageUtil.SystemProgressFmt(progress, ala.atx.aEg(),
                            FormattableStringFactory.Create(ala.atx.aEH(), stats.Rebound, stats.Nodes, review.NodeRebindPositions, stats.Unknown, stats.Nulls, review.NodeRebindOrphanKeys), null);
                    }
                } else if (progress != null) {
                    MessageUtil.SystemProgressFmt(progress, ala.atx.aEh(),
                        FormattableStringFactory.Create(ala.atx.aEI(), stats.Nodes, review.NodeRebindPositions, stats.Unknown, stats.Nulls, review.NodeRebindOrphanKeys), null);
                }
            }
        } catch (Exception exception) {
            // Any failure after the file was resolved, including hashing, the mesh read or the
            // exception thrown above, ends up here as Failed instead of being passed to the
            // caller.
            review.WctState = NcResultWctState.Failed;
            if (progress != null) {
                MessageUtil.SystemWarningFmt(progress, ala.atx.aEi(),
                    FormattableStringFactory.Create(ala.atx.aEJ(), wctPath, exception.Message), exception);
            }
        }
    }

    /// <summary>
    /// 把非零的节点附签映射到对应步号的刀位条位置。
    /// 步号超出当前 <c>StripPoses.Count</c> 的附签不映射，只计入孤立数。
    /// </summary>
    private ValueTuple<nint[], CbtrPickable[], int> ResolveAttachmentPickables(long[] attachments) {
        var strip = ClStrip ?? throw new InvalidOperationException(ala.atx.aEj());
        var count = 0;
        // The first pass counts nonzero entries so that both arrays can be allocated once at full
        // size.
        foreach (long attachment in attachments) {
            if (attachment != 0L) {
                count++;
            }
        }
        var handles = new nint[count];
        var pickables = new CbtrPickable[count];
        int resolved = 0, orphanKeys = 0;
        strip.StripPosesClearLock.EnterReadLock();
        try {
            int stripPosCount = strip.StripPoses.Count;
            for (int index = 0; index < attachments.Length; index++) {
                if (attachments[index] == 0L) {
                    continue;
                }
                // Example: attachments [0,7,0,9,5] with 3 strip positions give count 3. Index 1
                // resolves to handle 7, and indices 3 and 4 are orphans, so the arrays are cut to
                // one entry and orphanKeys is 2.
                if (index >= stripPosCount) {
                    orphanKeys++;
                    continue;
                }
                // The array index is the strip position, and the nonzero value is used directly as
                // the native handle.
                handles[resolved] = (nint)attachments[index];
                pickables[resolved] = strip.GetStripPos(index, true);
                resolved++;
            }
        } finally {
            strip.StripPosesClearLock.ExitReadLock();
        }
        // The arrays are trimmed only when orphans were skipped, so the two arrays always have the
        // same length.
        if (resolved < count) {
            Array.Resize(ref handles, resolved);
            Array.Resize(ref pickables, resolved);
        }
        return (handles, pickables, orphanKeys);
    }

    /// <summary>
    /// 加载 NC 结果附带的载荷数据库：仅当其已定稿且创建时间与结果一致时挂到 <paramref name="review"/> 上。
    /// 结果记入 <see cref="NcResultReview.LuggageState"/>。
    /// </summary>
    private void LoadNcLuggage(NcResultReview review, IProgress<IMessage>? progress) {
        // luggagePath is used for messages and review.LuggagePath; the file is opened through
        // resolvedPath.
        string luggagePath = Path.Combine(review.Directory, NcResultRecorder.LuggageFileName);
        if (!PathPolicy.Current.TryResolve(review.Directory, NcResultRecorder.LuggageFileName, PathAccess.Read, progress, out string? resolvedPath) || !File.Exists(resolvedPath)) {
            MarkNoLuggage(review, progress);
            return;
        }
        review.LuggagePath = luggagePath;
        SqliteNcLuggageReader? luggageReader = null;
        try {
            NcLuggageMeta? meta = null;
            // A zero-length file is never opened; meta stays null and the state becomes
            // Incomplete.
            if (new FileInfo(resolvedPath).Length > 0L) {
                // A pending journal is settled before the database is opened, and the path is then
                // resolved again; if that second resolution is refused, the result is treated as
                // having no luggage.
                if (NcResultFolders.TryResolveHotJournalTarget(resolvedPath, out string? pendingPath)) {
                    SqliteNcLuggageStorage.SettleSidecar(pendingPath);
                    if (!PathPolicy.Current.TryResolve(review.Directory, NcResultRecorder.LuggageFileName, PathAccess.Read, progress, out resolvedPath)) {
                        MarkNoLuggage(review, progress);
                        return;
                    }
                }
                luggageReader = SqliteNcLuggageStorage.OpenRead(resolvedPath);
                meta = luggageReader.Meta;
            }
            if (meta == null || !meta.Finalized) {
                review.LuggageState = NcResultLuggageState.Incomplete;
                if (progress != null) {
                    MessageUtil.SystemWarningFmt(progress, ala.atx.aEK(),
                        FormattableStringFactory.Create(ala.atx.aEk(), luggagePath), null);
                }
            } else {
                // A finalized database without a result creation time is treated as invalid data;
                // the throw lands in the catch below and sets the state to Failed.
                if (!meta.ResultCreatedUtc.HasValue) {
                    throw new InvalidDataException(luggagePath + ala.atx.aEL());
                }
                if (meta.ResultCreatedUtc != review.Meta.CreatedUtc) {
                    review.LuggageState = NcResultLuggageState.Mismatch;
                    if (progress != null) {
                        MessageUtil.SystemWarningFmt(progress, ala.atx.aEl(),
                            FormattableStringFactory.Create(ala.atx.aEM(), luggagePath, meta.ResultCreatedUtc.Value, review.Meta.CreatedUtc), null);
                    }
                } else {
                    // Ownership of the reader passes to the review; clearing the local keeps the
                    // finally block from disposing it.
                    review.LuggageReader = luggageReader;
                    luggageReader = null;
                    review.LuggageState = NcResultLuggageState.Loaded;
                    if (progress != null) {
                        MessageUtil.SystemProgressFmt(progress, ala.atx.aEm(),
                            FormattableStringFactory.Create(ala.atx.aEN(), luggagePath, meta.RowCount.GetValueOrDefault(), meta.FirstStepIndex, meta.LastStepIndex, meta.ForceRows.GetValueOrDefault(), meta.EngagementRows.GetValueOrDefault()), null);
                    }
                }
            }
        } catch (Exception exception) {
            review.LuggageState = NcResultLuggageState.Failed;
            if (progress != null) {
                MessageUtil.SystemWarningFmt(progress, ala.atx.aEn(),
                    FormattableStringFactory.Create(ala.atx.aEO(), luggagePath, exception.Message), exception);
            }
        } finally {
            // In every outcome except Loaded, including Incomplete, Mismatch and Failed, the
            // opened reader is disposed here.
            luggageReader?.Dispose();
        }
    }

    /// <summary>
    /// 从评审结果读取某步的加工力简报与物理状态；评审已释放时返回 false。
    /// </summary>
    private bool TryReadReviewStepBrief(NcResultReview review, int stepIndex, out MillingForceBrief? millingForceBrief, out SeqPhysicsState? seqPhysicsState) {
        // Every attempt is counted, including the ones that fail or find no brief.
        reviewReadCount++;
        try {
            if (review.TryGetStepBrief(stepIndex, out StepBrief? brief)) {
                millingForceBrief = brief!.MillingForceBrief;
                seqPhysicsState = brief.SeqPhysicsState;
                return true;
            }
        } catch (ObjectDisposedException) {
        } catch (Exception ex) {
            // A disposed review fails silently; any other exception is first reported as a
            // warning, then the method falls through to returning false with null outputs.
            WarnNcResultReviewFailure(ex, null);
        }
        millingForceBrief = null;
        seqPhysicsState = null;
        return false;
    }

    /// <summary>
    /// 从评审结果读取某步的加工力载荷；评审已释放时返回 false。
    /// </summary>
    private bool TryReadReviewMillingForceLuggage(NcResultReview review, int stepIndex, out MillingForceLuggage? luggage) {
        reviewReadCount++;
        try {
            // When the review returns false, luggage keeps whatever value the review assigned to
            // it.
            return review.TryGetMillingForceLuggage(stepIndex, out luggage);
        } catch (ObjectDisposedException) {
        } catch (Exception ex) {
            WarnNcResultReviewFailure(ex, null);
        }
        luggage = null;
        return false;
    }

    /// <summary>
    /// 从评审结果读取某步的啮合数据；评审已释放时返回 false。
    /// </summary>
    private bool TryReadReviewLayerMillingEngagement(NcResultReview review, int stepIndex, out LayerMillingEngagement? engagement) {
        reviewReadCount++;
        try {
            // Same pattern as the two methods above: a disposed review fails silently, other
            // errors are warned, and both cases return false with a null result.
            return review.TryGetLayerMillingEngagement(stepIndex, out engagement);
        } catch (ObjectDisposedException) {
        } catch (Exception ex) {
            WarnNcResultReviewFailure(ex, null);
        }
        engagement = null;
        return false;
    }

    /// <summary>
    /// 评审打开期间丢弃步变量写入，每个变量名只警告一次。
    /// 未打开评审时返回 false。
    /// </summary>
    private bool SuppressStepVariableWritesInReview(IReadOnlyList<StepVariableWrite> writes) {
        // The directory is also non-null while a review is still loading, so writes are dropped
        // during loading as well.
        string? reviewDirectory = GetNcResultReviewDirectory();
        if (reviewDirectory == null) {
            return false;
        }
        foreach (StepVariableWrite write in writes) {
            // TryAdd succeeds only the first time a key is seen, which limits the warning to once
            // per key. Writes with a null key are still dropped, just without a warning.
            if (write.Key != null && reviewWarnedStepVariableKeys.TryAdd(write.Key, 0)) {
                ShellProgress? shellProgress = ShellProgress;
                if (shellProgress != null) {
                    MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aEo(),
                        FormattableStringFactory.Create(ala.atx.aEP(), write.Key, reviewDirectory), null);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// 评审打开期间拒绝修改工程：抛 InvalidOperationException。
    /// </summary>
    internal void ThrowIfNcResultReviewOpen(string operation) {
        // Because GetNcResultReviewDirectory also returns the directory of a review that is still
        // loading, changes are refused during loading too.
        string? reviewDirectory = GetNcResultReviewDirectory();
        if (reviewDirectory != null) {
            throw new InvalidOperationException($"{ala.atx.aEp()}{reviewDirectory}{ala.atx.aEQ()}{operation}{ala.atx.Ff()}{ala.atx.aEq()}{ala.atx.aL()}");
        }
    }

    /// <summary>
    /// 当前线程是否不得修改工程。
    /// </summary>
    private bool IsProjectMutationBlocked(bool nested) {
        // With no open session, or on the player thread, nothing is blocked.
        if (!IsSessionOpen() || PacePlayer.IsOnPlayerThread) {
            return false;
        }
        MachiningSession? session = MachiningSession;
        // For a nested change, the session must report nested NC lines; otherwise it must be
        // running NC lines on this thread. If the session object is null, the comparison with true
        // fails and the change is blocked.
        return nested ? session?.IsNestedNcLines != true : session?.IsRunningNcLinesOnThisThread != true;
    }

    /// <summary>
    /// 报告工程修改被拒绝，恒返回 false。
    /// </summary>
    private bool ReportProjectMutationBlocked(IProgress<IMessage>? progress) {
        // Without a progress channel this falls back to ShellProgress. It returns false so a
        // caller can report the block and return in one statement.
        ReportSystemErrorOrLog(progress ?? ShellProgress, ala.atx.aER(), ala.atx.aEr());
        return false;
    }

    /// <summary>
    /// 确认工程可修改，否则抛 InvalidOperationException。
    /// </summary>
    internal void EnsureProjectMutable(bool nested = false) {
        // The review check comes first, so an open review is reported before any thread-based
        // block.
        ThrowIfNcResultReviewOpen(ala.atx.aBi());
        if (IsProjectMutationBlocked(nested)) {
            throw new InvalidOperationException(ala.atx.aEr());
        }
    }

    /// <summary>
    /// 当前线程是否处于回放线程、NC 执行线程与泵线程之外。
    /// </summary>
    private bool IsOutsideMachiningThreads(MachiningSession? session) {
        // A null MachiningActRunner counts as not being on the pump thread.
        return IsSessionOpen() && !PacePlayer.IsOnPlayerThread && session?.IsRunningNcLinesOnThisThread != true &&
               MachiningActRunner?.IsOnPumpThread != true;
    }

    /// <summary>
    /// 有进度通道时报告错误，否则写入日志。
    /// </summary>
    private void ReportError(string message, IProgress<IMessage>? progress) {
        if (progress != null) {
            MessageUtil.SystemErrorFmt(progress, ala.atx.aES(), FormattableStringFactory.Create(ala.atx.aEs(), message), null);
        } else if (Logger is { } logger) {
            logger.LogError(ala.atx.aET(), message);
        }
    }

    /// <summary>
    /// 当前打开的 NC 结果评审目录；未打开时为 null。
    /// </summary>
    internal string? GetNcResultReviewDirectory() {
        // An open review takes precedence; a review that is still loading is reported through
        // loadingReviewDirectory.
        return ncResultReview?.Directory ?? loadingReviewDirectory;
    }

    /// <summary>
    /// 等待在途工程编辑排空的时限；<see cref="Timeout.InfiniteTimeSpan"/> 表示无限等待。
    /// </summary>
    public TimeSpan ProjectEditDrainTimeout {
        get => projectEditDrainTimeout;
        // There is no validation: zero or a negative value other than infinite makes draining fail
        // at once if any edit is still in progress.
        set => projectEditDrainTimeout = value;
    }

    /// <summary>结束一次在途工程编辑；计数归零时唤醒等待者。</summary>
    internal void ReleaseProjectEditUse() {
        lock (projectEditLock) {
            // Each call undoes one increment of projectEditUseCount; waiters are woken only when
            // the count reaches exactly zero.
            if (--projectEditUseCount == 0) {
                Monitor.PulseAll(projectEditLock);
            }
        }
    }

    /// <summary>
    /// 关闭编辑闸门，并在时限内等待在途编辑排空；超时抛 <see cref="ProjectFileBusyException"/>。
    /// </summary>
    private void CloseProjectEditGateAndDrain() {
        lock (projectEditLock) {
            // The gate is replaced before draining starts. RunContinuationsAsynchronously keeps
            // its continuations from running inline when it is later completed.
            projectEditGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TimeSpan timeout = ProjectEditDrainTimeout;
            var stopwatch = Stopwatch.StartNew();
            while (projectEditUseCount > 0) {
                // InfiniteTimeSpan is -1 ms, which also satisfies timeout <= Zero, so it must be
                // tested before the finite branch.
                if (timeout == Timeout.InfiniteTimeSpan) {
                    Monitor.Wait(projectEditLock);
                    continue;
                }
                // The remaining time is capped at int.MaxValue to fit Monitor.Wait; for example,
                // with a 500 ms timeout and 200 ms elapsed, the wait is up to 300 ms.
                double remainingMs = timeout <= TimeSpan.Zero ? 0d : Math.Min((timeout - stopwatch.Elapsed).TotalMilliseconds, int.MaxValue);
                // The count is checked again because Wait can time out just as the last edit ends;
                // throwing happens only if edits are truly still in progress. A pulse while edits
                // remain starts the loop again with less time left.
                if ((remainingMs <= 0d || !Monitor.Wait(projectEditLock, (int)remainingMs)) && projectEditUseCount > 0) {
                    throw new ProjectFileBusyException(ala.atx.aEt());
                }
            }
        }
    }

    /// <summary>
    /// 重新打开编辑闸门。
    /// </summary>
    private void OpenProjectEditGate() {
        TaskCompletionSource<bool>? gate;
        lock (projectEditLock) {
            // Taking and clearing the gate under the lock means only one caller can complete it,
            // and new readers see null from that point.
            gate = projectEditGate;
            projectEditGate = null;
        }
        // The gate is completed outside the lock. Continuations already run asynchronously, so
        // waiters never resume while projectEditLock is held.
        gate?.TrySetResult(true);
    }

    /// <summary>
    /// 编辑步定义时使用的锁对象。
    /// </summary>
    public object StepDefinitionEditLock => stepDefinitionEditLock;
}
