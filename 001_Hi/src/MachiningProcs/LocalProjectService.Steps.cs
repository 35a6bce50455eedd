using System.Collections.Concurrent;
using System.Reflection;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom.UnitUtils;
using Hi.MachiningSteps;

namespace Hi.MachiningProcs;

/// <summary>
/// Step properties: the built-in properties of <see cref="MachiningStep"/>, the user's step
/// variables and the colour trees, looked up by key.
/// </summary>
public partial class LocalProjectService
{
    private ConcurrentDictionary<string, PropertyAccess<MachiningStep>> stepPropertyAccessDictionary = NewBuiltInStepProperties();
    private readonly object cStepPropertyAccessDictionaryLock = new();
    private StepPropertyKeyState mStepPropertyKeyState = new(BuiltInStepPropertyKeys);
    private CacheState mCacheState = CacheState.Empty;
    private readonly ConcurrentDictionary<string, int> mReportedWarningKeys = new();
    private static int cMachiningTravelTimeCalculationNestingCount;
    private UserStepVariables _userStepVariables = UserStepVariables.Empty;
    private InvalidUserStepVariables _invalidUserStepVariables = new(new HashSet<string>(StringComparer.Ordinal));
    private readonly ConcurrentDictionary<string, int> _reportedMessageKeys = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, object>> stepVariableValues = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PropertyAccess<MachiningStep>> registeredStepVariables = new(StringComparer.Ordinal);
    private StepKeyAbsence stepKeyAbsence;
    private readonly object stepKeyAbsenceLock = new();
    private bool stepRefreshPending;
    private int propertyRevision;
    private int inspectingSlotGeneration;
    private static int blockStatsEpoch;
    [ThreadStatic] private static int propertyReadSuppression;

    /// <summary>Step properties by key; replaced as a whole when the definitions change.</summary>
    public ConcurrentDictionary<string, PropertyAccess<MachiningStep>> StepPropertyAccessDictionary
        => Volatile.Read(ref stepPropertyAccessDictionary);

    /// <summary>Raised after <see cref="StepPropertyAccessDictionary"/> changed.</summary>
    public event Action StepPropertyAccessDictionaryChanged;

    /// <summary>Raised after the user's step definitions (variables, trees) were reloaded.</summary>
    public event Action StepDefinitionChanged;

    /// <summary>The colour guides of the drawing, by step-property key; null while nothing draws.</summary>
    public Hi.Coloring.DictionaryColorGuide DictionaryColorGuide { get; set; }

    /// <summary>The category of a step under a colour-tree key: the id of its leaf.</summary>
    private Func<MachiningStep, string, int?> cGetStepColorTreeCategory()
        => (step, key) => ReadStepValue(StepPropertyAccessDictionary, key, step) is var value && !double.IsNaN(value) ? (int)value : null;

    /// <summary>The key of the step property being inspected by the user.</summary>
    public string InspectingKey { get; set; }

    /// <summary>Counts the refreshes of the inspected step.</summary>
    internal int InspectingSlotGeneration => Volatile.Read(ref inspectingSlotGeneration);

    /// <summary>Counts the step-property reads.</summary>
    internal int PropertyRevision => Volatile.Read(ref propertyRevision);

    /// <summary>Depth of trace or holding reads in progress.</summary>
    private int HoldingDepth { get; set; }

    private sealed record StepPropertyKeyState(IReadOnlySet<string> Keys);

    private sealed record CacheState(
        List<StepColorTreeRegistration> Registrations,
        HashSet<string> Keys,
        List<string> BuiltInKeywordConflicts,
        List<string> DuplicateKeys,
        List<string> UnreadableKeys,
        List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)> ProblematicKeys,
        List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)> LoadProblematicKeys,
        List<(string Key, IReadOnlyList<StepColorTreeProblem> Problems)> RestoredLoadProblematicKeys)
    {
        public static CacheState Empty { get; } = new([], [], [], [], [], [], [], []);
    }

    private sealed record UserStepVariables(
        IReadOnlyList<UserStepVariable> Variables,
        IReadOnlySet<string> Keys,
        IReadOnlyList<string> Ignored,
        IReadOnlyList<string> Duplicates,
        IReadOnlyList<(string Key, string Reserved)> Invalid,
        IReadOnlyList<(string Key, IReadOnlyList<StepVariableCompiler.Error> Errors)> Errors)
    {
        public static UserStepVariables Empty { get; } = new([], new HashSet<string>(), [], [], [], []);

        /// <summary>Formulas referencing types the script context does not hold; none are detected.</summary>
        public IReadOnlyList<(string Key, string UnregisteredTypes)> UnregisteredImports { get; init; } = [];
    }

    private sealed record InvalidUserStepVariables(IReadOnlySet<string> Keys);

    #region Built-in step properties

    private static readonly PropertyInfo[] PresentProperties = typeof(MachiningStep).GetProperties()
        .Where(p => p.GetCustomAttribute<PresentAttribute>() != null).ToArray();

    private static readonly HashSet<string> BuiltInStepPropertyKeys = new(PresentProperties.Select(p => p.Name), StringComparer.Ordinal);

    private static ConcurrentDictionary<string, PropertyAccess<MachiningStep>> NewBuiltInStepProperties()
    {
        var dictionary = new ConcurrentDictionary<string, PropertyAccess<MachiningStep>>(StringComparer.Ordinal);
        foreach (var property in PresentProperties)
        {
            var present = property.GetCustomAttribute<PresentAttribute>();
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Numbers and flags are quantities (a flag is 1 or 0); other values are not.
            dictionary[property.Name] = type.IsPrimitive && type != typeof(char)
                ? new PropertyAccess<MachiningStep>(present,
                    step => property.GetValue(step) is { } v ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : null)
                : new PropertyAccess<MachiningStep>(present, getNonQuantityFunc: step => property.GetValue(step));
        }
        return dictionary;
    }

    private bool IsReservedStepPropertyKey(string key)
        => key != null && (BuiltInStepPropertyKeys.Contains(key) || CommonStepProperties.IsReserved(key));

    #endregion

    /// <summary>Rebuilds the step properties: built-ins, registered variables and trees, the project's variables and trees.</summary>
    private void RefreshStepProperties()
    {
        lock (cStepPropertyAccessDictionaryLock)
        {
            var previous = StepPropertyAccessDictionary;
            var dictionary = NewBuiltInStepProperties();
            foreach (var (key, access) in registeredStepVariables)
                dictionary.TryAdd(key, access);
            foreach (var (key, access) in previous)
                if (access is RegisteredStepColorTreePropertyAccess)
                    dictionary.TryAdd(key, access);
            ApplyUserStepVariables(dictionary);
            AddStepColorTreePropertyAccesses(dictionary);
            var keys = new HashSet<string>(BuiltInStepPropertyKeys, StringComparer.Ordinal);
            keys.UnionWith(Volatile.Read(ref _userStepVariables).Keys);
            Volatile.Write(ref mStepPropertyKeyState, new StepPropertyKeyState(keys));
            Volatile.Write(ref stepPropertyAccessDictionary, dictionary);
        }
        NotifyStepPropertyAccessDictionaryChanged();
    }

    private void InvalidateStepProperties(bool rebuild)
    {
        Interlocked.Increment(ref blockStatsEpoch);
        if (rebuild)
            RefreshStepProperties();
    }

    private void NotifyStepPropertyAccessDictionaryChanged() => StepPropertyAccessDictionaryChanged?.Invoke();

    private void NotifyStepDefinitionChanged() => StepDefinitionChanged?.Invoke();

    private void RefreshInspectingStep() => Interlocked.Increment(ref inspectingSlotGeneration);

    /// <summary>The drawing of step colours is out of date.</summary>
    private void InvalidateStepColorCache() => RefreshDrawing();

    private void RefreshStepColors() => InvalidateStepColorCache();

    private void RefreshDrawing()
    {
        if (ClStrip is { } strip)
            strip.CallRefreshDrawing = true;
    }

    private void ApplyStepRefresh()
    {
        stepRefreshPending = false;
        RefreshStepState();
    }

    /// <summary>The absent keys the trees compile against.</summary>
    private IReadOnlySet<string> GetStepColorTreeKeys() => AbsentStepKeys;

    private IReadOnlySet<string> cAbsentKeysForBuiltInModelsProvider() => AbsentStepKeys;

    private double ResolveStepPropertyValue(ConcurrentDictionary<string, PropertyAccess<MachiningStep>> dictionary, string key, MachiningStep step)
    {
        Interlocked.Increment(ref propertyRevision);
        return ReadStepValue(dictionary, key, step);
    }

    /// <summary>
    /// Calls <paramref name="onStep"/> for each step of poses [begin, end) and
    /// <paramref name="onPoses"/> for each block read; false when cut short.
    /// </summary>
    private static bool ScanStripRange(ClStrip strip, int begin, int end, Func<bool> isCancelled, Func<bool> isStale,
        Action<MachiningStep, bool> onStep, Action<int, int> onPoses)
    {
        const int Block = 1024;
        for (int blockBegin = begin; blockBegin < end; blockBegin += Block)
        {
            if (isCancelled() || isStale())
                return false;
            int blockEnd = Math.Min(end, blockBegin + Block);
            strip.StripPosesClearLock.EnterReadLock();
            try
            {
                for (int index = blockBegin; index < blockEnd; index++)
                    if (strip.GetStripPos(index, true)?.MachiningStep is { } step)
                        onStep(step, step.IsTouched);
            }
            finally
            {
                strip.StripPosesClearLock.ExitReadLock();
            }
            onPoses(blockBegin, blockEnd);
        }
        return true;
    }

    #region Property reads of holding readers

    /// <summary>Begins a property read unless one is already in progress on this thread.</summary>
    internal static bool EnsurePropertyUnlocked()
    {
        if (propertyReadSuppression > 0)
            return false;
        propertyReadSuppression++;
        return true;
    }

    internal static void EndPropertyReadSuppression() => propertyReadSuppression--;

    /// <summary>Changes whenever step data that properties read changes.</summary>
    internal static int CaptureBlockStatsEpoch() => Volatile.Read(ref blockStatsEpoch);

    internal static double ReadStepPropertySnapshotValue(PropertyAccess<MachiningStep> propertyAccess, MachiningStep step)
        => ReadResidentStepColorTreeValue(propertyAccess, step);

    #endregion

    #region User step variables

    private IProgress<IMessage> WrapMessageProgress(IProgress<IMessage> progress) => progress;

    private void ReloadInvalidUserStepVariables()
    {
        var failed = Volatile.Read(ref _userStepVariables).Errors.Select(e => e.Key);
        Volatile.Write(ref _invalidUserStepVariables, new InvalidUserStepVariables(new HashSet<string>(failed, StringComparer.Ordinal)));
    }

    private void ReportInvalidUserStepVariableState(IProgress<IMessage> messageProgress)
    {
        if (messageProgress is null)
            return;
        foreach (var (key, reserved) in Volatile.Read(ref _userStepVariables).Invalid)
            if (_reportedMessageKeys.TryAdd(Catalog.InvalidStepVariableMessagePrefix + key, 0))
                messageProgress.ConfigurationWarning(Catalog.StepVariableError, reserved);
    }

    /// <summary>Registers a step variable computed by <paramref name="variableFunc"/> (values written later when null).</summary>
    public void RegisterStepVariable(string key, string name, string unit, string formatString, Func<MachiningStep, object> variableFunc = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        Enum.TryParse(unit, true, out PhysicsUnit physicsUnit);
        variableFunc ??= step => step != null && stepVariableValues.TryGetValue(key, out var values)
            && values.TryGetValue(step.StepIndex, out var value) ? value : null;
        var access = new UserStepPropertyAccess(new PresentAttribute(name ?? key, name ?? key, physicsUnit, formatString), variableFunc);
        registeredStepVariables[key] = access;
        lock (cStepPropertyAccessDictionaryLock)
            StepPropertyAccessDictionary[key] = access;
        NotifyStepPropertyAccessDictionaryChanged();
    }

    /// <summary>Keeps each value as the step variable of its step; dropped while a review is open.</summary>
    public void WriteStepVariables(IReadOnlyList<StepVariableWrite> writes)
    {
        if (writes == null || SuppressStepVariableWritesInReview(writes))
            return;
        foreach (var write in writes)
        {
            if (write.Key == null)
                continue;
            if (!registeredStepVariables.ContainsKey(write.Key))
                RegisterStepVariable(write.Key, write.Key, null, StepVariable.DefaultFormat);
            stepVariableValues.GetOrAdd(write.Key, _ => new ConcurrentDictionary<int, object>())[write.StepIndex] = write.Value;
        }
        Interlocked.Increment(ref blockStatsEpoch);
    }

    #endregion
}

/// <summary>Keys of the built-in step colour trees.</summary>
internal static class StepPresentCatalog
{
    public static bool IsBuiltInKey(string key) => key != null && BuiltInStepColorTrees.KeysInOrder.Contains(key);
}

/// <summary>Names that a user step property may not take: the members of a machining step.</summary>
internal static class CommonStepProperties
{
    private static readonly HashSet<string> Reserved = new(
        typeof(MachiningStep).GetMembers(BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name), StringComparer.Ordinal);

    public static bool IsReserved(string key) => key != null && Reserved.Contains(key);
}

/// <summary>Rules of step-property keys.</summary>
internal static class StepPropertyKeyRules
{
    /// <summary>True when <paramref name="key"/> could name a C# property.</summary>
    public static bool IsClrPropertyName(string key)
        => key != null && Microsoft.CodeAnalysis.CSharp.SyntaxFacts.IsValidIdentifier(key);
}

/// <summary>
/// The problem codes that the step colour tree check names. The tree's problem codes are its
/// message texts: two of the names are those texts, the others name parts the tree format does not
/// have (never produced).
/// </summary>
internal static class StepColorTreeProblemCode
{
    public const string IdOverflow = XmlProblemMessages.IdExhausted;
    public const string ThresholdsAbove = XmlProblemMessages.ThresholdMissing;
    public const string PartsBase64Missing = nameof(PartsBase64Missing);
    public const string PartsBase64DetailMissing = nameof(PartsBase64DetailMissing);
    public const string ThresholdsCount = nameof(ThresholdsCount);
    public const string ThresholdsNotIncreasing = nameof(ThresholdsNotIncreasing);
}
