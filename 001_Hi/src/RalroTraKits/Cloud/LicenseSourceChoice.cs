using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The startup choice between SENTINEL sign and CLOUD lease.
///
/// ONE deterministic precedence (setting > key > probe), no scattered ifs. The resolution
/// function is PURE: probing is an injected Func, console output comes back as a prepared
/// message inside the decision (callers Console.Write it), and disk reads are explicit
/// arguments.
///
/// Every pick is an explainable decision, never a silent default.
/// </summary>
public static class LicenseSourceChoice
{
    /// <summary>The App.config appSetting holding the operator's choice.</summary>
    public const string SettingKey = "RalroTra:LicenseSource";

    /// <summary>
    /// Serializes probes so concurrent callers neither log in twice nor race on cachedProbe.
    /// </summary>
    static readonly Lock probeLock = new();
    static SentinelProbeResult? cachedProbe;

    /// <summary>Set by the first call to <see cref="Decide"/> in a process.</summary>
    static bool decided;

    [DllImport("core.dll", EntryPoint = "locker__login")]
    static extern int LockerLogin(AuthFeature feature);

    [DllImport("core.dll", EntryPoint = "locker__logout")]
    static extern void LockerLogout(AuthFeature feature);

    [DllImport("core.dll", EntryPoint = "locker__last_login_status")]
    static extern int LockerLastLoginStatus(int feature);

    /// <summary>The file name of the HiKEY on this platform.</summary>
    public static string HiKeyFileName =>
        OperatingSystem.IsWindows() ? "HiKEY.cfg" : "hikey.cfg";

    /// <summary>True once a decider has run in this process.</summary>
    public static bool Decided { get => decided; private set => decided = value; }

    /// <summary>
    /// Parse the setting into a <see cref="LicenseSourceSetting"/>; unrecognized values
    /// fall back to <see cref="LicenseSourceSetting.SentinelFirst"/> with a diagnostic -- a
    /// typo must not silently drop protection.
    /// </summary>
    public static LicenseSourceSetting ParseSetting(string? raw, out string? problem)
    {
        problem = null;
        // Matching is case-insensitive and ignores surrounding whitespace, so " Cloud " selects
        // Cloud; null, empty and whitespace-only all give the default.
        return raw?.Trim().ToLowerInvariant() switch
        {
            null or "" => LicenseSourceSetting.SentinelFirst,
            "sentinelfirst" => LicenseSourceSetting.SentinelFirst,
            "sentinel" => LicenseSourceSetting.Sentinel,
            "cloud" or "lease" or "cloudlease" => LicenseSourceSetting.Cloud,
            _ => WarnFallback(raw, out problem)
        };
    }

    static LicenseSourceSetting WarnFallback(string? raw, out string? problem)
    {
        // The message quotes the raw value untrimmed so the operator sees exactly what was
        // written.
        problem = $"{SettingKey} '{raw}' is not sentinelfirst, sentinel, cloud; using sentinelfirst.";
        return LicenseSourceSetting.SentinelFirst;
    }

    /// <summary>
    /// Resolve the choice. <paramref name="probe"/> is invoked only when a protection probe
    /// is actually needed (SentinelFirst with configured servers and a key present);
    /// everything else is decided without touching hardware.
    /// </summary>
    public static LicenseSourceDecision Decide(
        LicenseSourceSetting setting, string? rawSetting,
        bool serversConfigured, bool hiKeyPresent, bool cloudPackage, bool restartedByCloud,
        Func<SentinelProbeResult> probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Set BEFORE any return so every branch below counts as the decider.
        Decided = true;

        // Every decision names the setting that produced it before stating the outcome.
        string prefix = $"{Describe(setting, rawSetting)} -> ";

        // A clean restart driven by a cloud login resolves to the lease source with no
        // sentinel probe, unless the operator forced sentinel or no servers are configured.
        bool resolvesToSentinel = setting == LicenseSourceSetting.Sentinel || !serversConfigured;
        // Checked before the setting switch so a cloud-driven restart skips the probe; forced
        // Sentinel or unconfigured servers fall through to the normal rules instead.
        if (restartedByCloud && !resolvesToSentinel)
            return new(setting, rawSetting, LicenseSourceKind.Lease, null,
                prefix + "this is a clean restart driven by a cloud login; do not re-probe the sentinel. " +
                         "A stale HiKEY.cfg is ignored in favor of the cloud login via skip-signature", null);

        // Arm order matters: the unconfigured checks must precede the HiKEY check, and the probe
        // arm is last so hardware is touched only with SentinelFirst, servers configured and a key
        // present.
        return setting switch
        {
            // The operator forced sentinel: never go to the cloud, even configured.
            LicenseSourceSetting.Sentinel => new(setting, rawSetting, LicenseSourceKind.Sentinel, null,
                prefix + "the operator forced the sentinel requirement (configured servers do not change it)", HiKeyNote(hiKeyPresent)),

            // The operator forced the lease: an unconfigured box cannot obtain one.
            LicenseSourceSetting.Cloud when !serversConfigured => new(setting, rawSetting, LicenseSourceKind.NotConfigured, null,
                prefix + "the private-cloud servers are not configured (App.config cloud:* empty) -- the .ncp holds " +
                         $"no secret and cannot decrypt, so falling back to the sentinel " +
                         $"(the private-cloud lease needs App.config cloud:* or {HiKeyFileName} cloud_* deployment values)", null),
            LicenseSourceSetting.Cloud => new(setting, rawSetting, LicenseSourceKind.Lease, null,
                prefix + "the operator forced the private-cloud lease; request it", null),

            // SentinelFirst (default): a cloud-built package on an unconfigured box goes
            // straight to the sentinel.
            _ when !serversConfigured && cloudPackage =>
                new(setting, rawSetting, LicenseSourceKind.NotConfigured, null,
                    prefix + "the private-cloud servers are not configured (App.config cloud:* empty) and this is a cloud-built package -- the .ncp holds no secret and cannot " +
                             "decrypt (host hiapi always fails NO_LICENSE on a cloud box), so go straight to the sentinel " +
                             $"(configured servers, or {HiKeyFileName} cloud_* deployment values, re-enables the private-cloud lease)", null),

            // Unconfigured cloud servers with SentinelFirst: the normal sentinel sign.
            _ when !serversConfigured =>
                new(setting, rawSetting, LicenseSourceKind.Sentinel, null,
                    prefix + $"the private-cloud servers are not configured (App.config cloud:* empty) and {SettingKey} is {LicenseSourceSetting.SentinelFirst} " +
                             "-- installing the sentinel signing service for the sentinel sign", HiKeyNote(hiKeyPresent)),

            _ when !hiKeyPresent =>
                new(setting, rawSetting, LicenseSourceKind.Lease, null,
                    prefix + $"the servers are configured, there is no {HiKeyFileName}, and {SettingKey} is {LicenseSourceSetting.SentinelFirst} " +
                             "-- request a private-cloud lease (a first cloud login writes the HiKEY.cfg the sentinel needs next start). " +
                             "A NO_LICENSE sentinel probe is harmless: the lease holder serves the DLL", null),

            _ => DecideBySentinelFirstProbe(prefix, setting, rawSetting, probe)
        };
    }

    static LicenseSourceDecision DecideBySentinelFirstProbe(
        string prefix, LicenseSourceSetting setting, string? rawSetting, Func<SentinelProbeResult> probe)
    {
        // The only place Decide reaches the injected probe.
        var result = probe();
        return result.Granted
            ? new(setting, rawSetting, LicenseSourceKind.Sentinel, result,
                prefix + $"the sentinel grants this box; use it ({DescribeProbe(result)})", null)
            : new(setting, rawSetting, LicenseSourceKind.Lease, result,
                prefix + $"the sentinel does not grant usage resolution here ({DescribeProbe(result)}); " +
                         "request the private-cloud lease", null);
    }

    /// <summary>
    /// Probe once per process: the host hiapi first, then the substitute driver when the host
    /// does not grant. Requires the core.dll linker to be installed.
    /// </summary>
    public static SentinelProbeResult ProbeSentinel()
    {
        lock (probeLock)
        {
            // Later calls return the first result even if the key is plugged or pulled afterwards;
            // only the first probe in the process touches hardware.
            if (cachedProbe is not null) return cachedProbe.Value;

            var state = LeaseSource.State;
            // The probe P/Invokes into core.dll, so it refuses to run before the linker reports
            // Ready; this check sits inside the lock and after the cache check, so a cached result
            // is returned regardless of the current state.
            if (state is not LeaseState.Ready)
                throw new InvalidOperationException(
                    "Install the core.dll linker before probing the sentinel: Hidrip's entry class " +
                    "runs core_linker_Place first (HiTar Hidrip.Program.Main).");

            // -1 marks "not probed", which DescribeProbe uses to drop the substitute part of the
            // message.
            int substituteStatus = -1;
            // Short-circuit: the substitute driver is tried only when the host hiapi does not
            // grant, so substituteStatus stays -1 after a host grant and DescribeProbe then omits
            // it.
            bool granted = TryLogin(AuthFeature.HostHiApi, out int hiApiStatus) ||
                           TryLogin(AuthFeature.SubstituteDriver, out substituteStatus);

            cachedProbe = new SentinelProbeResult(granted, hiApiStatus, substituteStatus);
            return cachedProbe.Value;
        }
    }

    /// <summary>
    /// Log in to the given feature, read its login status, and log out again when the login
    /// succeeded so no session stays open.
    /// </summary>
    static bool TryLogin(AuthFeature feature, out int status)
    {
        // Any nonzero return from locker__login counts as granted.
        bool granted = LockerLogin(feature) != 0;
        try
        {
            status = LastLoginStatus(feature);
        }
        finally
        {
            // Logout runs only after a successful login, and runs even when reading the status
            // throws, so a granted session never stays open.
            if (granted) LockerLogout(feature);
        }
        return granted;
    }

    /// <summary>The last login status, or -1 when core.dll does not export it.</summary>
    static int LastLoginStatus(AuthFeature feature)
    {
        try
        {
            // The status export takes a plain int while login and logout take the enum, so the
            // feature is cast here.
            return LockerLastLoginStatus((int)feature);
        }
        catch (EntryPointNotFoundException)
        {
            // An older core.dll without this export still probes; the status reads -1 instead of
            // failing the probe.
            return -1;
        }
    }

    /// <summary>
    /// Whether a HiKEY exists where the runtime will look: beside the executable
    /// or under the WASM folder.
    /// </summary>
    public static bool HiKeyPresent(string baseDirectory)
    {
        ArgumentNullException.ThrowIfNull(baseDirectory);
        // The folder casing follows the platform like the key file name, since file systems off
        // Windows are usually case-sensitive.
        string sentinelFolder = OperatingSystem.IsWindows()
            ? "Sentinel"
            : "sentinel";
        // The file beside the executable is checked first; either location counts as present.
        return File.Exists(Path.Combine(baseDirectory, HiKeyFileName)) ||
               File.Exists(Path.Combine(baseDirectory, "VS", sentinelFolder, "RhinoWASM", HiKeyFileName));
    }

    /// <summary>
    /// Omits the substitute status when it is negative, i.e. when the host granted or core.dll
    /// lacks the status export.
    /// </summary>
    public static string DescribeProbe(SentinelProbeResult probe) =>
        probe.SubstituteStatus >= 0
            ? $"host hiapi status {probe.HiApiStatus}, " +
              $"substitute driver status {probe.SubstituteStatus}"
            : $"host hiapi status {probe.HiApiStatus}";

    static string Describe(LicenseSourceSetting setting, string? raw)
    {
        string? trimmed = raw?.Trim();
        // Whitespace-only input trims to empty and is reported as the default, matching
        // ParseSetting.
        if (string.IsNullOrEmpty(trimmed))
            return $"{SettingKey}={setting} (default)";
        // Aliases such as "lease" differ from the enum name, so they are shown with the resolved
        // value, e.g. "RalroTra:LicenseSource 'lease' (Cloud)"; "CLOUD" matches ignoring case and
        // prints as "RalroTra:LicenseSource=Cloud".
        if (!string.Equals(trimmed, setting.ToString(), StringComparison.OrdinalIgnoreCase))
            return $"{SettingKey} '{trimmed}' ({setting})";
        return $"{SettingKey}={setting}";
    }

    /// <summary>
    /// Null means nothing to add; the note is attached only to Sentinel outcomes when no key file
    /// exists.
    /// </summary>
    static string? HiKeyNote(bool hiKeyPresent) =>
        hiKeyPresent
            ? null
            : $"no {HiKeyFileName} is in place; the sentinel sign needs a {HiKeyFileName} -- " +
              $"{HiKeyFileName} is written by a first cloud login with {SettingKey}=cloud";
}

/// <summary>
/// Immutable parts for the sentinel start: the probe, the runtime state reader, the
/// culture and update page for the refusal notice, and the reporting callbacks.
/// </summary>
public sealed class SentinelStartParts
{
    /// <summary>
    /// Init-only properties keep an instance unchanged after construction; the null! defaults mean
    /// each delegate and reference must be set by the creator.
    /// </summary>
    public bool Installed { get; init; }
    public bool Desktop { get; init; }
    public bool OutputCaptured { get; init; }
    public Func<SentinelProbeResult> Probe { get; init; } = null!;
    public Func<SentinelRuntimeState> ReadRuntime { get; init; } = null!;
    public System.Globalization.CultureInfo Culture { get; init; } = null!;
    public string UpdatePageUrl { get; init; } = null!;
    public Action<Microsoft.Extensions.Logging.LogLevel, string> Report { get; init; } = null!;
    public Func<SentinelRefusalNotice, bool> Ask { get; init; } = null!;
    public Action<string> OpenPage { get; init; } = null!;
}
