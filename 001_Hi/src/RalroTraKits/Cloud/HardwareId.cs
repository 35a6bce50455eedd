using System;
using System.Buffers.Binary;
using System.Runtime.Versioning;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Reads the machine's SMBIOS System UUID in its hyphenated upper-case form.
/// Failures are reported through the <c>problem</c> text instead of throwing.
/// </summary>
/// <remarks>
/// Placeholder identifiers some machines report instead of a real UUID are
/// rejected (<see cref="Placeholders"/>).
/// </remarks>
[SupportedOSPlatform("windows")]
public static class HardwareId
{
    /// <summary>'RSMB' firmware table provider signature.</summary>
    private const uint SmbiosSignature = 0x52534D42;

    /// <summary>Size of the raw SMBIOS data header before the structure table.</summary>
    private const int HeaderLength = 8;

    /// <summary>SMBIOS structure type 1: System Information.</summary>
    private const byte TypeSystemInfo = 0x01;

    /// <summary>Structure type that ends the parse loop.</summary>
    private const byte TypeEndOfTable = 0x7F;

    /// <summary>Offset of the UUID within a type-1 structure.</summary>
    private const int UuidOffset = 0x08;

    private const int UuidLength = 16;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature,
        uint firmwareTableId, byte[] firmwareTableBuffer, uint bufferSize);

    /// <summary>
    /// The machine's SMBIOS System UUID as a hyphenated string, or null when
    /// the firmware table has no usable UUID — with <paramref name="problem"/> saying why.
    /// </summary>
    public static string TryRead(out string problem)
    {
        try
        {
            // A null buffer with size 0 asks only for the size needed.
            var size = GetSystemFirmwareTable(SmbiosSignature, 0, null, 0);
            if (size == 0)
            {
                problem = $"the SMBIOS firmware table could not be read (Win32 {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})";
                return null;
            }
            var raw = new byte[size];
            var written = GetSystemFirmwareTable(SmbiosSignature, 0, raw, size);
            // A result larger than the buffer means the table grew between calls and raw holds no
            // complete copy.
            if (written == 0 || written > size)
            {
                problem = $"the SMBIOS firmware table returned {written} bytes for a {size}-byte buffer (Win32 {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})";
                return null;
            }
            return FromSmbiosTable(raw.AsSpan(0, (int)written), out problem);
        }
        catch (Exception ex)
        {
            // Every failure, interop included, is turned into problem text so callers never see an
            // exception.
            problem = $"reading the SMBIOS firmware table failed: {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Extracts the System UUID from a raw <c>GetSystemFirmwareTable(RSMB,0)</c>
    /// buffer: an 8-byte header whose DWORD at offset 4 is the table length,
    /// followed by the SMBIOS structure table, whose first type-1 structure
    /// carries the UUID at offset 8. Each structure is a type/length/handle
    /// header plus a string-set ending in a double NUL.
    /// </summary>
    public static string FromSmbiosTable(ReadOnlySpan<byte> raw, out string problem)
    {
        if (raw.Length < HeaderLength)
        {
            problem = $"the SMBIOS firmware table was too short ({raw.Length} bytes)";
            return null;
        }
        var table = BinaryPrimitives.ReadUInt32LittleEndian(raw[4..]);
        // The length field comes from the buffer itself; clamping keeps the slice inside the bytes
        // actually written.
        if (table > (uint)(raw.Length - HeaderLength)) table = (uint)(raw.Length - HeaderLength); // never trust an overstated size
        var data = raw.Slice(HeaderLength, (int)table);

        var offset = 0;
        // Each structure needs at least its 4-byte type/length/handle header to be read.
        while (offset + 4 <= data.Length)
        {
            var type = data[offset];
            var length = data[offset + 1];
            // A length below the header size would never advance and would misread the next
            // structure.
            if (length < 4)
            {
                problem = $"the SMBIOS table had an invalid structure at offset {offset} (length {length})";
                return null;
            }
            if (type == TypeEndOfTable) break;
            if (type == TypeSystemInfo)
            {
                // 0x19 is the smallest type-1 length that reaches past the 16-byte UUID at offset
                // 8 (8 + 16 = 24, one less than 0x19).
                if (length < 0x19 || offset + UuidOffset + UuidLength > data.Length)
                {
                    problem = $"the SMBIOS type-1 structure was shorter than its UUID field ({length} bytes)";
                    return null;
                }
                return ExtractUuid(data.Slice(offset + UuidOffset, UuidLength), out problem);
            }
            // Advance past the formatted area and the unformatted string-set,
            // terminated by a double NUL.
            var next = offset + length;
            while (next + 1 < data.Length && !(data[next] == 0 && data[next + 1] == 0)) next++;
            // Skips the double NUL; a table missing it ends the loop because offset then passes
            // the data length.
            offset = next + 2;
        }
        problem = "the SMBIOS table has no System Information structure with a UUID";
        return null;
    }

    private static string ExtractUuid(ReadOnlySpan<byte> bytes, out string problem)
    {
        // An all-zero UUID means "not present", an all-ones UUID "not set".
        var allZero = true;
        var allFF = true;
        foreach (var b in bytes)
        {
            if (b != 0x00) allZero = false;
            if (b != 0xFF) allFF = false;
        }
        if (allZero) { problem = "the SMBIOS table reports no System UUID"; return null; }
        if (allFF) { problem = "the SMBIOS System UUID is all-ones (not settable)"; return null; }

        // Guid(ReadOnlySpan<byte>) reads the first three fields little-endian, and upper case
        // matches the Placeholders entries.
        var value = new Guid(bytes).ToString("D").ToUpperInvariant();
        // Compared after formatting, so placeholders must be listed as upper-case hyphenated
        // strings.
        foreach (var placeholder in Placeholders)
            if (value == placeholder)
            {
                problem = $"the SMBIOS System UUID is a placeholder: {value}";
                return null;
            }
        problem = null;
        return value;
    }

    /// <summary>
    /// Machine-UUID placeholders some boards report.
    /// </summary>
    public static readonly string[] Placeholders =
    [
        "03000200-0400-0500-0006-000700080009",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFF",
    ];
}
