/*
 * A persisted device identity with a format version, holding the key name, base64url Mid and SPKI,
 * hardware ID and creation time, plus the previous Mid, reason and time of a rekey.
 */
using System;

namespace Hi.RalroTraKits.Cloud;

public sealed class DeviceRecord
{
    public const int CurrentVersion = 2;

    public int Version
    {
        get; set;
    }

    public string KeyName
    {
        get; set;
    }

    public string MidB64u
    {
        get; set;
    }

    public string SpkiB64u
    {
        get; set;
    }

    public DateTime CreatedUtc
    {
        get; set;
    }

    public string HardwareId
    {
        get; set;
    }

    public string PreviousMidB64u
    {
        get; set;
    }

    public string RekeyReason
    {
        get; set;
    }

    public DateTime? RekeyedUtc
    {
        get; set;
    }
}
