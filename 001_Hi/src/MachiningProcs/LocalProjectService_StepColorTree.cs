/*
 * Turns the project's step color trees into category-valued step property accesses, and reports
 * each tree it refuses or repairs. DefineStepColorTree screens and compiles the project list, then
 * publishes the registrations and every rejection list together as one CacheState in mCacheState.
 * AddStepColorTreePropertyAccesses and SendStepColorTreeDefinitionMessages read that snapshot
 * later. RegisterStepColorTree and TryUpdateStepColorTreeAppearance change single keys in
 * StepPropertyAccessDictionary under cStepPropertyAccessDictionaryLock. Every tree read goes
 * through ReadStepColorTreeValue, which uses the shared static nesting counter to return null for
 * a read that starts inside another read.
 */
using Hi.Coloring;
using Hi.Common.Messages;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.MachiningSteps;
using Hi.MillingForces.Training;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Hi.MachiningProcs;

/// <summary>
/// 加工手順の色見本木に関する部分。
/// </summary>
public partial class LocalProjectService : IProjectService, IMachiningProjectGetter, IMachiningService, IGetMachiningEquipment, IStepPropertyAccessHost, IDisposable
{
    /// <summary>
    /// プロジェクトから読み込んだ加工手順の色見本木を検査・コンパイルし、
    /// その結果と不備の一覧を状態として公開する。
    /// </summary>
    private void DefineStepColorTree()
    {
        // 保持している色見本木リストをシャローコピーする。
        List<StepColorTree>? lst = MachiningProject?.StepColorTreeList?.ToList();

        // A project with no tree list is handled as an empty list, so the loop below does nothing
        // and a CacheState with every list empty is still published.
        switch (lst)
        {
            case null:
                lst = [];
                break;
        }

        // These are the keys already known from mStepPropertyKeyState, so a tree whose key is
        // already taken there counts as a duplicate.
        var keys= Volatile.Read(in mStepPropertyKeyState).Keys;

        // Ordinal comparison, so keys that differ only in case are distinct keys.
        HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);

        var compiledList = new List<StepColorTreeRegistration>();

        var builtInKeywordConflicts = new List<string>();

        var duplicateKeys = new List<string>();

        var unreadableKeys = new List<string>();

        var problematicKeys = new List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)>();

        var loadProblematicKeys = new List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)>();

        var restoredLoadProblematicKeys = new List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)>();

        // Each entry goes through the checks in a fixed order: empty key, built-in key, duplicate,
        // unreadable source, refusing problems, failed compile. The first check that matches files
        // the entry in one list and skips the rest.
        foreach (var one in lst)
        {
            if (string.IsNullOrEmpty(one?.Key)) continue;
            var key = one.Key!;
            // Keys owned by the built-in catalog are rejected before the duplicate check, so they
            // never reach seenKeys.
            if (StepPresentCatalog.IsBuiltInKey(key))
            {
                // Built-in conflicts are listed once per key, while duplicateKeys below gets one
                // entry for every repeat.
                if (!builtInKeywordConflicts.Contains(key)) builtInKeywordConflicts.Add(key);
                continue;
            }
            // The non-short-circuit | always runs seenKeys.Add. The key is therefore claimed on
            // its first occurrence even if that entry is later rejected as unreadable or
            // problematic, and any later entry with the same key is treated as a duplicate.
            if (keys.Contains(key) | !seenKeys.Add(key))
            {
                duplicateKeys.Add(key);
                continue;
            }
            if (one.UnreadableSource is not null)
            {
                unreadableKeys.Add(key);
                continue;
            }

            // Problems whose Refuses flag is set block the tree. Any other problems still let it
            // compile and are only reported.
            var problems = one.FindProblems();
            if (problems.Any(p => p.Refuses))
            {
                problematicKeys.Add((key, problems));
                continue;
            }

            // The compiled form is built from a clone, so later edits to the project's tree object
            // do not reach the registration.
            var tree = one.Clone();
            var compiled = tree.Compile(cAbsentKeysForBuiltInModelsProvider());
            if (compiled is null)
            {
                // When compiling fails, the problems are found again on the clone so the report
                // describes the state that failed.
                problematicKeys.Add((key, tree.FindProblems()));
                continue;
            }
            // Problems recorded at load time are kept even when the tree compiled, so they can be
            // reported as repaired.
            if (one.LoadProblems.Count > 0) loadProblematicKeys.Add((key, one.LoadProblems));
            if (problems.Count > 0) restoredLoadProblematicKeys.Add((key, problems));
            // GetStepColorTreeKeys is passed to the registration together with the clone and its
            // compiled form.
            compiledList.Add(new StepColorTreeRegistration(key, tree, compiled, GetStepColorTreeKeys));
        }

        // 状態は一つの immutable 塊を差し替えて公開し、読む側が途中の値を見ないようにする。
        Volatile.Write(ref mCacheState, new CacheState(compiledList, seenKeys, builtInKeywordConflicts, duplicateKeys, unreadableKeys, problematicKeys, loadProblematicKeys, restoredLoadProblematicKeys));
    }

    /// <summary>
    /// Joins only the problem codes, with the ideographic comma as separator. Repeated codes are
    /// kept, unlike the Distinct join used for ProblematicKeys.
    /// </summary>
    private static string JoinProblemMessages(IEnumerable<StepColorTreeProblem> problems)
        => string.Join(Common.Messages.ResourceConsts.IdeographicComma, problems.Select(p => p.Code));

    // 同期呼び出し中の再入の防止。
    internal static bool TryBeginMachiningTravelTimeCalculation()
    {
        // The counter is static, so it is shared by every instance. It is the same counter
        // ReadStepColorTreeValue checks: while it is above zero, tree reads return null. A caller
        // that gets true must call EndMachiningTravelTimeCalculation.
        if (cMachiningTravelTimeCalculationNestingCount > 0) return false;
        cMachiningTravelTimeCalculationNestingCount++;
        return true;
    }

    /// <summary>
    /// This must pair with a successful TryBeginMachiningTravelTimeCalculation. An extra call would
    /// let the counter drop below zero.
    /// </summary>
    internal static void EndMachiningTravelTimeCalculation() => cMachiningTravelTimeCalculationNestingCount--;

    /// <summary>
    /// プロパティアクセスで指す MachiningStep に値の読み取りが失敗した時は、読み取れない値を返して、メッセージで利用者に通知する。
    /// </summary>
    private int? ReadStepColorTreeValue(StepColorTreeRegistration cache, MachiningStep step, out double normalized)
    {
        // A null registration gives a null compiled tree, which returns null without an exception,
        // so no warning is sent.
        var value = ReadStepColorTreeValue(cache?.GetCompiled(), step, out normalized, out var exception);
        // The exception is set only when the compiled tree was not null, which means cache was not
        // null here. The warning key is the prefix plus the tree key, so each tree warns only on
        // its first failure, whatever the step.
        if (exception is not null && mReportedWarningKeys.TryAdd(Res031 + cache!.GetKey(), 0))
        {
            if (ShellProgress is { } progress)
            {
                MessageUtil.SystemWarningFmt(
                    progress,
                    Res110,
                    FormattableStringFactory.Create(
                        Res032,
                        cache.GetKey(), step.StepIndex, exception.Message),
                    exception);
            }
        }
        // The category is returned even after a warning. On failure it is null, and normalized is
        // NaN.
        return value;
    }

    /// <summary>
    /// 色見本木に利用者が定義したキーのプロパティアクセスの値を判別する。
    /// プロパティアクセスの読み取りが失敗した時は、読み取れない値を返して、その原因を例外で返す（呼び出し側でメッセージを出す）。
    /// </summary>
    private int? ReadStepColorTreeValue(CompiledStepColorTree? compiled, MachiningStep step, out double normalized, out Exception? exception)
    {
        normalized = double.NaN;
        exception = null;
        // Returns null without reading when the counter is above zero. A read that starts inside
        // another tree read, or during a travel time calculation, never recurses into tree
        // evaluation.
        if (compiled is null || step is null || cMachiningTravelTimeCalculationNestingCount > 0) return null;
        cMachiningTravelTimeCalculationNestingCount++;
        try
        {
            var keys = compiled.Keys;
            var count = keys.Count;
            // Up to 64 inputs, that is 512 bytes of doubles, go on the stack. Larger trees use a
            // heap array.
            Span<double> values = count <= 64 ? stackalloc double[count] : new double[count];
            var dictionary = StepPropertyAccessDictionary; // この再計算中に辞書が取り替わっても同じ辞書を引く
            // Each input is read in the order of compiled.Keys, because Classify takes the values
            // by position.
            for (int i = 0; i < count; i++) values[i] = ReadStepValue(dictionary, keys[i], step);
            // Classify returns the category id and writes the normalized value of the step.
            return compiled.Classify(values, out normalized);
        }
        catch (Exception ex)
        {
            exception = ex;
            normalized = double.NaN;
            return null;
        }
        finally { cMachiningTravelTimeCalculationNestingCount--; }
    }

    private static double ReadStepValue(ConcurrentDictionary<string, PropertyAccess<MachiningStep>> dictionary, string key, MachiningStep step)
    {
        // キーが見当たらないプロパティアクセスは読み取れない値を返す
        if (key is null || !dictionary.TryGetValue(key, out var propertyAccess)) return double.NaN;
        return ReadResidentStepColorTreeValue(propertyAccess, step);
    }

    /// <summary>
    /// プロパティアクセスから加工手順の値を読む。
    /// 数量を持たないプロパティアクセスは、値があれば 1、無いか空の文字列なら読み取れない値にする。
    /// </summary>
    internal static double ReadResidentStepColorTreeValue(PropertyAccess<MachiningStep>? propertyAccess, MachiningStep step)
    {
        if (propertyAccess is null) return double.NaN;
        // A resident quantity takes priority. GetQuantityFunc and GetNonQuantityFunc are consulted
        // only when it is missing or yields no value.
        double? resident = propertyAccess.ResidentQuantityFunc?.Invoke(step);
        if (resident.HasValue) return resident.GetValueOrDefault();
        if (propertyAccess.GetQuantityFunc is not null)
            return propertyAccess.GetQuantityFunc.Invoke(step).GetValueOrDefault(double.NaN);
        if (propertyAccess.GetNonQuantityFunc is not null)
        {
            object? value = propertyAccess.GetNonQuantityFunc.Invoke(step);
            // Any non-null value counts as present and gives 1, except the empty string. For
            // example, "abc" and a boxed 0 both give 1, while "" and null give NaN.
            if (value is not null && (value is not string text || text.Length != 0)) return 1d;
            return double.NaN;
        }
        return double.NaN;
    }

    /// <summary>
    /// The kind key is used for both arguments and formatted with the category format, so the
    /// display shows the category and not a magnitude.
    /// </summary>
    private static PresentAttribute CreateStepColorTreePresentAttribute(string kindKey)
        => new(kindKey, kindKey, default, StepColorTreeFormats.Category())
        {
            // 値は色見本木の分類で、数値として扱われないように分類の意味にする。
            IsCategorical = true,
        };

    /// <summary>
    /// 加工手順の色見本木のキーのプロパティアクセスを辞書に登録する。
    /// 既に同じキーがある時は登録しない。
    /// </summary>
    private void AddStepColorTreePropertyAccesses(ConcurrentDictionary<string, PropertyAccess<MachiningStep>> oDictionary2UpdateBy)
    {
        // Reads the registrations that DefineStepColorTree published, as one consistent snapshot.
        var compiledList=Volatile.Read(in mCacheState).Registrations;
        foreach (var elem in compiledList)
        {
            // TryAdd leaves an entry that already has this key. The lambda captures the
            // registration object itself, so a later Update on it changes what this access reads
            // without replacing the entry.
            oDictionary2UpdateBy.TryAdd(elem.GetKey(), new ProjectStepColorTreePropertyAccess(
                CreateStepColorTreePresentAttribute(elem.GetCompiled()?.Name ?? elem.GetKey()),
                (step) => ReadStepColorTreeValue(elem, step, out _),
                elem));
        }
    }

    private void SendStepColorTreeDefinitionMessages(IProgress<IMessage>? messageProgress)
    {
        // Without a progress sink nothing is reported, and the cached lists are left as they are.
        if (messageProgress is null) return;
        var state = Volatile.Read(in mCacheState);
        foreach (var key in state.BuiltInKeywordConflicts)
        {
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res130,
                $"プロジェクトの'{key}'は加工システム組込の色見本木なので読み込みませんでした。\n"
                + $"加工システムがこの色見本木を持っています。再度名前を付けて登録してください。"
                );
        }
        // Codes are de-duplicated here, so a tree with the same problem code on several nodes
        // shows the code once.
        foreach (var (key, problems) in state.ProblematicKeys)
        {
            var detail = string.Join(Common.Messages.ResourceConsts.IdeographicComma, problems.Select(p => p.Code).Distinct());
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res131,
                $"プロジェクトの'{key}'に不備があるので読み込みませんでした。\n"
                + $"{detail}"
                );
        }
        // A key that repeats three times appears here twice and gives two warnings.
        foreach (var key in state.DuplicateKeys)
        {
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res132,
                $"プロジェクトの'{key}'が重複したので、先のものを有効にしました。再度名前を付けて登録してください。"
                );
        }
        foreach (var key in state.UnreadableKeys)
        {
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res133,
                $"プロジェクトの'{key}'は判読できないので色見本木にしませんでした。再度名前を付けて登録してください。"
                );
        }
        foreach (var (key, problems) in state.LoadProblematicKeys)
        {
            // If any load problem refuses, only the refusing ones are shown. For example, problems
            // {A refusing, B not} show A, while {B} alone shows B.
            var keep = problems.Where(p => p.Refuses).ToList(); // 不備が整ったものの通知済みの不備の表示に使う
            var detail = JoinProblemMessages((keep.Count > 0 ? keep : problems));
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res135,
                $"プロジェクトの'{key}'は読み込んだ時に不備がありましたが整ったので色見本木にしました。\n"
                + $"{detail}"
                );
        }
        // These are the non-blocking problems that FindProblems reported for trees that compiled.
        foreach (var (key, problems) in state.RestoredLoadProblematicKeys)
        {
            var detail = JoinProblemMessages(problems);
            MessageUtil.ConfigurationWarningFmt(
                messageProgress,
                Res134,
                $"プロジェクトの'{key}'に読み込んだ時の不備がありました。色見本木には登録しました。\n"
                + $"{detail}"
                );
        }
    }

    /// <inheritdoc cref="IStepPropertyAccessHost.IsStepColorTreeKey"/>
    public bool IsStepColorTreeKey(string key)
        => key != null && StepPropertyAccessDictionary.TryGetValue(key, out var value) && value is StepColorTreePropertyAccessBase;

    /// <inheritdoc cref="IStepPropertyAccessHost.TryGetStepColorTree"/>
    public bool TryGetStepColorTree(string key, [NotNullWhen(true)] out CompiledStepColorTree? compiled)
    {
        // The key can be a tree whose registration has no compiled form. In that case the result
        // is false with compiled null.
        compiled = key != null && StepPropertyAccessDictionary.TryGetValue(key, out var value)
            && value is StepColorTreePropertyAccessBase r1 ? r1.GetRegistration().GetCompiled() : null;
        return compiled is not null;
    }

    /// <summary>
    /// 加工手順の色見本木を一つ検査・コンパイルし、プロパティアクセスの辞書に登録する。
    /// 登録できない時や不備がある時は、キーごとに一度だけ警告する。
    /// </summary>
    public void RegisterStepColorTree(StepColorTree tree)
    {
        if (tree is null) return;
        // A tree without a key is registered and reported under the fallback key Res009.
        string key = tree.Key ?? Res009;
        if (StepPresentCatalog.IsBuiltInKey(key))
        {
            // Every warning in this method is sent once per key. A different prefix for each kind
            // keeps the kinds apart, so one key can still get one warning of each kind.
            if (mReportedWarningKeys.TryAdd(Res050 + key, 0) && ShellProgress is { } builtInProgress)
            {
                MessageUtil.SystemWarningFmt(
                    builtInProgress,
                    Res051,
                    FormattableStringFactory.Create(Res052, key),
                    null);
            }
            return;
        }
        // Reserved step property keys cannot be taken by a tree, even when they are not built in.
        if (IsReservedStepPropertyKey(key))
        {
            if (mReportedWarningKeys.TryAdd(Res053 + key, 0) && ShellProgress is { } reservedProgress)
            {
                MessageUtil.SystemWarningFmt(
                    reservedProgress,
                    Res054,
                    FormattableStringFactory.Create(Res055, key),
                    null);
            }
            return;
        }

        var problems = tree.FindProblems();
        var refusingProblems = problems.Where(p => p.Refuses).ToList();
        StepColorTree? registeredTree = null;
        CompiledStepColorTree? compiled = null;
        // The tree is compiled only when no problem refuses. Otherwise compiled stays null and the
        // tree is rejected below.
        if (refusingProblems.Count == 0)
        {
            registeredTree = tree.Clone();
            compiled = registeredTree.Compile(cAbsentKeysForBuiltInModelsProvider());
            if (compiled is null)
            {
                // A compile failure replaces the list of refusing problems with the one found on
                // the clone, so the warning names the problems that stopped compiling.
                refusingProblems = registeredTree.FindProblems().Where(p => p.Refuses).ToList();
            }
        }
        if (compiled is null)
        {
            if (mReportedWarningKeys.TryAdd(Res056 + key, 0) && ShellProgress is { } failedProgress)
            {
                MessageUtil.SystemWarningFmt(
                    failedProgress,
                    Res057,
                    FormattableStringFactory.Create(Res058, key, JoinProblemMessages(refusingProblems)),
                    null);
            }
            return;
        }
        // Problems that do not refuse give a one-time warning but do not stop registration.
        if (problems.Count > 0 && mReportedWarningKeys.TryAdd(Res059 + key, 0))
        {
            if (ShellProgress is { } progress)
            {
                MessageUtil.SystemWarningFmt(
                    progress,
                    Res060,
                    FormattableStringFactory.Create(Res061, key, JoinProblemMessages(problems)),
                    null);
            }
        }

        // registeredTree is not null here, because compiled is set only after registeredTree is
        // cloned.
        var registration = new StepColorTreeRegistration(key, registeredTree!, compiled, GetStepColorTreeKeys);
        var propertyAccess = new RegisteredStepColorTreePropertyAccess(
            CreateStepColorTreePresentAttribute(compiled.Name),
            (step) => ReadStepColorTreeValue(registration, step, out _),
            registration);
        lock (cStepPropertyAccessDictionaryLock)
        {
            // The indexer replaces any existing entry for this key.
            // AddStepColorTreePropertyAccesses uses TryAdd instead, so an explicit registration
            // wins over a project tree with the same key.
            StepPropertyAccessDictionary[key] = propertyAccess;
        }
        // Listeners are notified after the lock is released, so their handlers do not run while
        // the dictionary lock is held.
        NotifyStepPropertyAccessDictionaryChanged();
        // If the step being inspected uses this key, it is refreshed so that it shows the new
        // category.
        if (key == InspectingKey)
        {
            RefreshInspectingStep();
        }
    }

    /// <summary>
    /// 加工手順の色見本木の見かけだけを差し替える。
    /// プロジェクトが持つ色見本木のうち、分類の論理が変わらないものに限り、登録済みのプロパティアクセスの実体を入れ替える。
    /// 論理が変わる時や登録が見当たらない時は false を返す。
    /// </summary>
    public bool TryUpdateStepColorTreeAppearance(string? key, StepColorTree? tree)
    {
        // The tree must carry the same key it is being updated under. A mismatch is refused rather
        // than renamed.
        if (key is null || tree is null || tree.Key != key) return false;

        lock (StepDefinitionEditLock)
        {
            // プロジェクトが持つ色見本木の一覧のものに限る（登録されているからといって触らない）。
            if (MachiningProject?.StepColorTreeList?.FirstOrDefault(t => t.Key == key) != tree) return false;

            var cache = Volatile.Read(in mCacheState);
            var oldCompiledList = cache.Registrations;

            var anElem = oldCompiledList.FirstOrDefault(t => t.GetKey() == key);
            // A key that never compiled in DefineStepColorTree has no registration, so it cannot
            // be updated in place.
            if (anElem is null) return false;

            var problems = tree.FindProblems();
            if (problems.Any(p => p.Refuses)) return false;

            // 構造が変わらないか確かめる。
            var clonedTree = tree.Clone();
            // Compiling with the absent keys of the current compiled form keeps the inputs the
            // same, so HasSameLogicAs compares like with like.
            var compiled = clonedTree.Compile(anElem.GetCompiled()?.AbsentKeys);
            // A change that alters the classification is refused, so the caller has to take the
            // full redefinition path.
            if (compiled is null || !compiled.HasSameLogicAs(anElem.GetCompiled())) return false;

            // 辞書の実体を CompiledStepColorTree の取り替えと一緒に入れ替える。
            lock (cStepPropertyAccessDictionaryLock)
            {
                // The entry must still be the project property access for this same registration.
                // If RegisterStepColorTree or anything else has replaced it, nothing is changed.
                if (!StepPropertyAccessDictionary.TryGetValue(key, out var propertyAccess1)
                    || propertyAccess1 is not ProjectStepColorTreePropertyAccess propertyAccess0interface
                    || propertyAccess0interface.GetRegistration() != anElem)
                {
                    return false;
                }
                // The registration is updated in place. The lambda inside the existing property
                // access sees the new compiled tree without the dictionary entry being replaced.
                anElem.Update(clonedTree, compiled);
                propertyAccess0interface.PresentAttribute = CreateStepColorTreePresentAttribute(compiled.Name);
            }

            // このキーの不備の一覧を置き換える。
            var twRefuses = cache.RestoredLoadProblematicKeys.Where(w => w.Item1 != key).ToList();
            if (problems.Count > 0) twRefuses.Add((key, problems));
            // A new CacheState is built with with and published in one write, so readers see
            // either the old lists or the new ones. The key also leaves ProblematicKeys because it
            // now compiles.
            Volatile.Write(ref mCacheState, cache with { RestoredLoadProblematicKeys = twRefuses, ProblematicKeys = [.. cache.ProblematicKeys.Where(w => w.Item1 != key)] });

            // 分類の配色を色見本木の色相で作り直す。ほかのキーの配色には触れない。
            if (DictionaryColorGuide is { } dictionaryColorGuide
                && dictionaryColorGuide.KeyToColorGuide.TryGetValue(key, out var colorGuide)
                && colorGuide is FuncDiscreteColorGuide { IdHues: not null })
            {
                // A new dictionary replaces KeyToColorGuide rather than the old one being changed,
                // so code already holding the old dictionary keeps a consistent copy. Only this
                // key's guide is replaced.
                dictionaryColorGuide.KeyToColorGuide = new(dictionaryColorGuide.KeyToColorGuide)
                {
                    [key] = new FuncDiscreteColorGuide(cGetStepColorTreeCategory(), (anElem.GetCompiled() ?? compiled).IdHues),
                };
                dictionaryColorGuide.RefreshSelectedColorGuide();
            }

            // Cached step colors are cleared before redrawing, so the drawing uses the updated
            // registration.
            InvalidateStepColorCache();
            RefreshDrawing();
            return true;
        }
    }

    /// <summary>
    /// 加工手順の色見本木を検査し、不備や参照の問題を利用者に警告する。
    /// </summary>
    public void CheckStepColorTree(StepColorTree? tree, IProgress<IMessage>? messageProgress, Func<string, bool>? isKeyHidden = null)
    {
        // Without a tree or a progress sink there is nothing to check or report.
        if (tree is null || messageProgress is null) return;
        var problems = tree.FindProblems();
        string key = tree.Key ?? Res009;
        foreach (var problem in problems)
        {
            // Refusing problems are skipped here. Only problem codes with a case below produce a
            // warning, and any other code is passed over silently.
            if (problem.Refuses) continue;
            var path = problem.Path;
            switch (problem.Code)
            {
                case StepColorTreeProblemCode.IdOverflow:
                    {
                        // NextId is reported as the number of elements needed, next to the fixed
                        // limit.
                        var needed = tree.NextId;
                        var limit = 0xfffff;
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res008,
                            $"'{key}'の色見本木が入りきりません。\n必要な要素の数は{needed}個です。色見本木に入る数は{limit}個です。"
                            );
                    }
                    break;
                case StepColorTreeProblemCode.PartsBase64Missing:
                    {
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res020,
                            $"'{key}'の'{path}'の色見本をPNGに復元できない部品1を気にせずそのまま読みました。\n"
                            + $"PNGの元は部品である形の1PROPしか持てないことになおして納め直してください。値ならexpression PROP ver 2.7、組んだ形ならcomposite PROP ver 3.5の加工層を使ってください。"
                            );
                    }
                    break;
                case StepColorTreeProblemCode.PartsBase64DetailMissing:
                    {
                        var detail = path;
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res021,
                            $"'{key}'の分類PROPの部品1が'{detail}'と詳細を書ける部品1で、詳細部品1が分からず読みました。\n"
                            + $"分類PROPの部品1が符前を認識するのにかかる1のある側に納めてください。"
                            );
                    }
                    break;
                case StepColorTreeProblemCode.ThresholdsAbove:
                    {
                        // An empty path is reported with the fallback text Res028 instead of
                        // quotes around nothing.
                        var location = string.IsNullOrEmpty(path) ? Res028 : $"'{path}'";
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res016,
                            $"'{key}'は尺度PROPの 区切り を一つも持たないので色見本木になりません。\n"
                            + $"{location}に区切りのない色見本PROPあります。色見本木にはPNGから取り出した区切りのある尺度PROPから作ることを提供します。"
                            );
                    }
                    break;
                case StepColorTreeProblemCode.ThresholdsCount:
                    {
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res017,
                            $"'{key}'は分類PROPの 分類の数 が不必要な時に区切りを当てよたり、必要な時に参照できる区切りの数と対応していないので色見本木になりません。\n"
                            + $"'{path}'になるように分類PROPの 分類の数 を正して納め直してください、分類の数は参照する区切りの数に等しくします。"
                            );
                    }
                    break;
                case StepColorTreeProblemCode.ThresholdsNotIncreasing:
                    {
                        MessageUtil.ConfigurationWarningFmt(
                            messageProgress,
                            Res019,
                            $"'{key}'の分類PROPの 区切り がない小さい方から大きい方に並んでいないので色見本木になりません。\n"
                            + $"'{path}'になるようにして保存しなおした時、等しい値が見当たった枝はその最後のものに振り付けられます。いつも変える分類にする時は区切りの順を戻して読む方法あります。"
                            );
                    }
                    break;
            }
        }

        var sdic = StepPropertyAccessDictionary;
        // This snapshot of the cached keys finds references to trees that are defined in the
        // project but not present in the dictionary.
        var tc = Volatile.Read(in mCacheState).Keys;
        foreach (var referenced in tree.GetReferencedKeys())
        {
            bool isRegistered = sdic.TryGetValue(referenced, out var propertyAccess);
            // The else-if chain gives at most one warning per reference. A tree cannot reference
            // itself, another registered tree, or a project tree missing from the dictionary.
            if (referenced == tree.Key || propertyAccess is StepColorTreePropertyAccessBase || (!isRegistered && tc.Contains(referenced)))
            {
                MessageUtil.ConfigurationWarningFmt(
                    messageProgress,
                    Res040,
                    $"'{key}'の中に手順の色見本木'{referenced}'を入れても使えません。"
                    );
            }
            else if (isRegistered && isKeyHidden is not null && isKeyHidden.Invoke(referenced))
            {
                MessageUtil.ConfigurationWarningFmt(
                    messageProgress,
                    Res039,
                    $"加工手順の色見本木'{referenced}'を判読できなかったので読んでいません。\n'{key}'は'{referenced}'を参照しているので、余計な分類を作らないために参照するものはなくしました。"
                    );
            }
            else if (!isRegistered && !MillingTraining.StepQuantityNames.Contains(referenced) && !IsReservedStepPropertyKey(referenced))
            {
                MessageUtil.ConfigurationWarningFmt(
                    messageProgress,
                    Res010,
                    $"'{referenced}'は参照先のキーが当てはまらないので定数の値にしました。\n"
                    + $"'{key}'は参照するものがないので、評価の種類はいつもその値にします。"
                    );
            }
        }

        // 葉の値が数量を持たないプロパティアクセスを参照している時は警告する。
        foreach (var (node, path) in tree.VisitNodes())
        {
            // A leaf's value key must point to an access with a quantity function. An access that
            // is registered but has only a non-quantity or resident reader triggers the warning,
            // and an unregistered key does not.
            if (node is StepColorLeaf leaf
                && leaf.ValueKey is { Length: > 0 } valueKey
                && sdic.TryGetValue(valueKey, out var propertyAccess)
                && propertyAccess.GetQuantityFunc is null)
            {
                MessageUtil.ConfigurationWarningFmt(
                    messageProgress,
                    Res015,
                    $"'{key}'の枝'{path}'の足し引きの値は何時触れの属性'{valueKey}'を参照しています。手順の色見本木を値にしているキーはここに結べません。"
                    );
            }
        }
    }
}
