using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Hi.SqliteUtils;

/// <summary>The records of one stored chunk (layout of <see cref="TableStreamBuffer"/>), decoded for amending.</summary>
internal sealed class Bundle
{
    private Bundle(string name, int index, int routeSectionId, int accumBranchId, byte[][] records)
    {
        Name = name;
        Index = index;
        RouteSectionId = routeSectionId;
        AccumBranchId = accumBranchId;
        Records = records;
    }

    public string Name { get; }
    public int Index { get; }
    public int RouteSectionId { get; }
    public int AccumBranchId { get; }
    /// <summary>One entry per slot; null for an empty slot.</summary>
    internal byte[][] Records { get; }

    /// <summary>Decodes a compressed chunk; an empty blob gives a bundle without records.</summary>
    public static Bundle Import(string name, int index, int routeSectionId, int accumBranchId, ReadOnlySpan<byte> blob, byte[]? buffer)
    {
        string context = $"{name} bundle {index}: ";
        if (blob.IsEmpty) return new Bundle(name, index, routeSectionId, accumBranchId, new byte[SqliteNcResultStorage.StepsPerChunk][]);
        byte[] raw;
        try
        {
            using var input = new MemoryStream(blob.ToArray(), false);
            using var brotli = new BrotliStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            brotli.CopyTo(output);
            raw = output.ToArray();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            throw new InvalidDataException(context + ex.Message, ex);
        }
        int[] offsets = ValueChunk.ReadOffsets(raw, context);
        var records = new byte[offsets.Length][];
        for (int slot = 0; slot < offsets.Length; slot++)
        {
            if (offsets[slot] < 0) continue;
            int length = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(4 + 4 * slot));
            records[slot] = raw.AsSpan(offsets[slot], length).ToArray();
        }
        return new Bundle(name, index, routeSectionId, accumBranchId, records);
    }
}

/// <summary>Reads and replaces the records of a <see cref="Bundle"/> and exports it again.</summary>
internal sealed class BundleReader
{
    private readonly Bundle _bundle;
    private bool _updated;

    private BundleReader(Bundle bundle) => _bundle = bundle;

    public static BundleReader Attach(Bundle bundle) => new(bundle ?? throw new ArgumentNullException(nameof(bundle)));

    public int GetIndex() => _bundle.Index;

    /// <summary>The record of <paramref name="stepIndex"/>; null when the bundle has none.</summary>
    public byte[]? TryGet(int stepIndex)
    {
        int slot = stepIndex - _bundle.Index * _bundle.Records.Length;
        return slot < 0 || slot >= _bundle.Records.Length ? null : _bundle.Records[slot];
    }

    public void Replace(int stepIndex, byte[] record)
    {
        int slot = stepIndex - _bundle.Index * _bundle.Records.Length;
        if (slot < 0 || slot >= _bundle.Records.Length)
            throw new ArgumentOutOfRangeException(nameof(stepIndex), stepIndex, $"step is not in {_bundle.Name} bundle {_bundle.Index}.");
        _bundle.Records[slot] = record ?? throw new ArgumentNullException(nameof(record));
        _updated = true;
    }

    public bool AnyUpdated() => _updated;

    /// <summary>The raw (uncompressed) chunk in the layout of <see cref="TableStreamBuffer"/>.</summary>
    public byte[] ExportArray()
    {
        byte[][] records = _bundle.Records;
        return TableStreamBuffer.Pack(Array.ConvertAll(records, record => record?.Length ?? -1), (slot, destination) => records[slot].CopyTo(destination));
    }
}
