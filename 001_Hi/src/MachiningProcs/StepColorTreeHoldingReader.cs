using System.Collections.Concurrent;

namespace Hi.MachiningProcs;

/// <summary>
/// 색트리 잎의 홀딩을 단계별로 읽는다. 항목 값은 한 번의 <see cref="Read"/> 안에서 슬롯당 한 번만
/// 풀어 두고, 미확정이 난 잎은 그때부터 <see cref="WasUndecided"/>가 참이다.
/// </summary>
public sealed class StepColorTreeHoldingReader
{
    private readonly Hi.MachiningSteps.PropertyAccess<Hi.MachiningSteps.MachiningStep>?[] _properties;
    private readonly CompiledStepColorTree.ValueReader _valueReader;
    private readonly double[] _slotValues;
    private readonly int[] _slotGenerations;
    private readonly bool[] _slotDecided;
    private readonly bool[] _useResident;
    private readonly bool[] _undecidedLeaves;
    private readonly CompiledStepColorTree.Holding[] _holdings;
    private Hi.MachiningSteps.MachiningStep? _step;
    private int _generation;

    internal StepColorTreeHoldingReader(CompiledStepColorTree compiled,
                                        ConcurrentDictionary<string, Hi.MachiningSteps.PropertyAccess<Hi.MachiningSteps.MachiningStep>> propertyCacheByName)
    {
        Compiled = compiled ?? throw new System.ArgumentNullException(nameof(compiled));
        System.ArgumentNullException.ThrowIfNull(propertyCacheByName);
        var keyCount = compiled.Keys.Count;
        _properties = new Hi.MachiningSteps.PropertyAccess<Hi.MachiningSteps.MachiningStep>?[keyCount];
        // 알 수 없는 이름 슬롯은 null로 남긴다.
        for (var slot = 0; slot < keyCount; slot++)
        {
            // A null key, or a name absent from the cache, leaves a null slot. The snapshot read
            // is then called with null for that slot.
            _properties[slot] = compiled.Keys[slot] is { } name && propertyCacheByName.TryGetValue(name, out var p) ? p : null;
        }
        _slotValues = new double[keyCount];
        _slotGenerations = new int[keyCount];
        _slotDecided = new bool[keyCount];
        _useResident = new bool[keyCount];
        _undecidedLeaves = new bool[compiled.Leaves.Count];
        _holdings = new CompiledStepColorTree.Holding[compiled.Leaves.Count];
        // The delegate is made once here so that each Read passes the same instance to
        // FindHoldingAfter instead of converting the method group again.
        _valueReader = ReadSlot;
    }

    public CompiledStepColorTree Compiled { get; }

    /// <summary>
    /// <paramref name="step"/>에 대해 <paramref name="leafIndex"/>에서 홀딩을 찾고, 잎 각각의 홀딩을
    /// <see cref="Compiled"/>의 잎 순서대로 돌려준다.
    /// 반환된 스팬은 다음 <see cref="Read"/> 호출까지 유효하다. 미확정 홀딩을 받은 잎은 그때부터
    /// <see cref="WasUndecided"/>다.
    /// </summary>
    public System.ReadOnlySpan<CompiledStepColorTree.Holding> Read(Hi.MachiningSteps.MachiningStep step, int leafIndex)
    {
        System.ArgumentNullException.ThrowIfNull(step);
        _step = step;
        // Bumping the generation marks every slot cache as stale without clearing the arrays. Slot
        // generations start at 0 and the first Read uses 1, so nothing counts as cached before a
        // Read.
        _generation++;
        Compiled.FindHoldingAfter(leafIndex, _valueReader, _holdings);
        for (var i = 0; i < _holdings.Length; i++)
        {
            // This flag is only ever set, never cleared, so a leaf stays undecided across all
            // later Reads.
            if (_holdings[i] == CompiledStepColorTree.Holding.Undecided) _undecidedLeaves[i] = true;
        }
        return _holdings;
    }

    /// <summary>
    /// 잎이 가진 항목(<see cref="CompiledStepColorTree.Leaf.ValueIndex"/>)의 값 — <see cref="Read"/>
    /// 에서 받은 단계로 푼다. 항목이 없거나 아직 단계가 없으면 NaN을 돌린다. 풀 수 없으면 NaN을 돌리고,
    /// 그 잎을 <see cref="WasUndecided"/>로 표식한다. 한 번의 <see cref="Read"/> 안에서
    /// 슬롯당 한 번만 푼다.
    /// </summary>
    public double ValueOf(int leafIndex)
    {
        var valueIndex = Compiled.Leaves[leafIndex].ValueIndex;
        // Before the first Read there is no step, so this returns NaN without marking the leaf
        // undecided.
        if (valueIndex < 0 || _step is null) return double.NaN;
        if (ReadSlot(valueIndex, out var value)) return value;
        _undecidedLeaves[leafIndex] = true;
        return double.NaN;
    }

    /// <summary>그 잎에 미확정이 있었는가.</summary>
    public bool WasUndecided(int leafIndex)
    {
        return _undecidedLeaves[leafIndex];
    }

    private bool ReadSlot(int valueIndex, out double value)
    {
        if (_slotGenerations[valueIndex] == _generation)
        {
            value = _slotValues[valueIndex];
            return _slotDecided[valueIndex];
        }
        // The slot is stamped with this generation before the read is tried. Every early return
        // below then leaves a cached undecided result, and later calls in the same Read return
        // false without retrying.
        _slotGenerations[valueIndex] = _generation;
        _slotValues[valueIndex] = double.NaN;
        _slotDecided[valueIndex] = false;
        value = double.NaN;
        if (!LocalProjectService.EnsurePropertyUnlocked()) return false;
        double v;
        // Take the epoch before the read and compare it after: a read overlapped by a change is not
        // kept, the slot stays undecided and later reads of this slot use the resident quantity.
        var statsEpochBefore = LocalProjectService.CaptureBlockStatsEpoch();
        try
        {
            if (_useResident[valueIndex])
            {
                // A null property or a null ResidentQuantityFunc gives no value, so the slot stays
                // undecided.
                if (_properties[valueIndex]?.ResidentQuantityFunc?.Invoke(_step!) is { } quantity) v = quantity;
                else return false;
            }
            else v = LocalProjectService.ReadStepPropertySnapshotValue(_properties[valueIndex], _step!);
        }
        catch (System.Exception)
        {
            return false;
        }
        finally
        {
            LocalProjectService.EndPropertyReadSuppression();
            // This runs on success, on a thrown read and on the resident path alike. Once the
            // epoch has moved, the slot keeps using the resident quantity for every later
            // generation.
            if (LocalProjectService.CaptureBlockStatsEpoch() != statsEpochBefore) _useResident[valueIndex] = true;
        }
        // Even when the value was read, a change during the read discards it and the slot stays
        // undecided for this generation.
        if (LocalProjectService.CaptureBlockStatsEpoch() != statsEpochBefore)
        {
            return false;
        }
        _slotValues[valueIndex] = v;
        _slotDecided[valueIndex] = true;
        value = v;
        return true;
    }
}
