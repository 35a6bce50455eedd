using System.Globalization;
using Microsoft.Extensions.Logging;
using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

/// <summary>The notice shown when the Sentinel refuses the start: its cause, title, message and
/// the update page to open, if any.</summary>
public sealed partial record SentinelRefusalNotice(
    SentinelRefusalCause Cause, string Title, string Message, string? PageUrl)
{
    /// <summary>The version of the Sentinel License Manager the product integrates.</summary>
    public const string IntegratedLicenseManager = "32.2.1.202638";

    /// <summary>The manager's status codes the refusal causes name.</summary>
    private const int SentinelKeyNotFound = 7, RemoteSession = 27,
        CommunicationFailed = 33, SentinelSeatLicenseInUse = 38, TwoUsersLicensePermits = 41,
        UnlockOlderVersionFound = 42;

    /// <summary>
    /// The manager's executable under the 32-bit Common Files folder. ReadRuntimeState takes this
    /// path as its argument.
    /// </summary>
    public static string LicenseManagerPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
            "HASP", "hasplms.exe");

    /// <summary>The manager at <paramref name="licenseManagerPath"/> compared with what HiJob
    /// integrates.</summary>
    public static SentinelRuntimeState ReadRuntimeState(string licenseManagerPath)
    {
        // Any failure while reading the file or its version info gives Unknown, so the start-up
        // check never throws from here.
        try
        {
            if (!File.Exists(licenseManagerPath)) return SentinelRuntimeState.Missing;
            // FileVersion may be null or free text. CompareRuntime turns that into Unknown rather
            // than failing.
            var installed = System.Diagnostics.FileVersionInfo.GetVersionInfo(licenseManagerPath).FileVersion;
            return CompareRuntime(true, installed);
        }
        catch (Exception)
        {
            return SentinelRuntimeState.Unknown;
        }
    }

    /// <summary>Compares the build number of the installed manager with the integrated one; an
    /// installed version without a readable build number is unknown.</summary>
    public static SentinelRuntimeState CompareRuntime(bool licenseManagerPresent, string? licenseManagerVersion)
    {
        // A missing manager is decided before its version, so the version text is ignored in that
        // case.
        if (!licenseManagerPresent) return SentinelRuntimeState.Missing;
        if (ToKey(licenseManagerVersion) is not { } installed) return SentinelRuntimeState.Unknown;
        // Example: "32.2.0.201000" gives 201000, which is below 202638 from the integrated
        // "32.2.1.202638", so the result is Older. If the integrated constant ever had no build
        // number, every readable installed version would count as Current.
        return ToKey(IntegratedLicenseManager) is not { } integrated || installed >= integrated
            ? SentinelRuntimeState.Current : SentinelRuntimeState.Older;
    }

    /// <summary>The cause a refusing status belongs to.</summary>
    public static SentinelRefusalCause CauseOf(int? decisiveStatus, SentinelRuntimeState runtime)
    {
        // These statuses name their cause whatever the manager's state, so they are tested before
        // the Missing and Older checks.
        switch (decisiveStatus)
        {
            case RemoteSession: return SentinelRefusalCause.RemoteDesktop;
            case SentinelSeatLicenseInUse: return SentinelRefusalCause.SeatsInUse;
            // Both 31 and 41 mean the license sits on a hardware key, so they share one cause.
            case 31 or TwoUsersLicensePermits: return SentinelRefusalCause.LicenseOnKey;
        }
        // No status names a known cause: the manager's state decides, then the remaining statuses.
        if (runtime == SentinelRuntimeState.Missing) return SentinelRefusalCause.RuntimeMissing;
        // Status 42 and an older installed manager lead to the same cause. A missing manager has
        // already returned above.
        if (decisiveStatus == UnlockOlderVersionFound || runtime == SentinelRuntimeState.Older)
            return SentinelRefusalCause.RuntimeOlder;
        // Reached only when the manager is present or its state is unknown, and no earlier status
        // matched.
        return decisiveStatus switch
        {
            SentinelKeyNotFound => SentinelRefusalCause.KeyNotFound,
            CommunicationFailed => SentinelRefusalCause.ManagerUnreachable,
            _ => SentinelRefusalCause.Other,
        };
    }

    /// <summary>The notice for a refused start, in the language of <paramref name="culture"/>;
    /// the update page is offered only when the manager is missing or older.</summary>
    public static SentinelRefusalNotice Compose(
        SentinelProbeResult probe, SentinelRuntimeState runtime, CultureInfo? culture, string? updatePageUrl)
    {
        // The probe reports a negative value for no response. ToStatus maps it to null, so the
        // page shows its word for "none".
        var hiApiStatus = ToStatus(probe.HiApiStatus);
        var substituteStatus = ToStatus(probe.SubstituteStatus);
        // A single status picks the cause and the advice. The diagnostic line still shows both raw
        // statuses.
        int? decisiveStatus = MainLicenseStatus.Decisive(hiApiStatus, substituteStatus);
        var cause = CauseOf(decisiveStatus, runtime);

        var page = PageOf(culture);
        // Advice exists only for statuses the page lists. Any other status leaves it null, and no
        // advice sentence is appended.
        string? advice = decisiveStatus is { } s && page.Status.TryGetValue(s, out var known) ? known : null;
        var url = string.IsNullOrWhiteSpace(updatePageUrl) || cause is not (SentinelRefusalCause.RuntimeMissing
                  or SentinelRefusalCause.RuntimeOlder) ? null : updatePageUrl.Trim();

        // The invariant culture keeps the numbers in the diagnostic in plain digits whatever the
        // user's culture.
        var diagnostic = string.Format(CultureInfo.InvariantCulture, page.Diagnostic,
            page.StatusText(hiApiStatus), page.StatusText(substituteStatus));
        if (advice is not null) diagnostic += string.Format(CultureInfo.InvariantCulture, page.Advice_, advice);
        var msg = page.Lead + Environment.NewLine + Environment.NewLine
                  + page.Explanation[cause].Replace("{url}", url) + Environment.NewLine + Environment.NewLine + diagnostic;
        if (url is not null) msg += Environment.NewLine + Environment.NewLine + page.Link + Environment.NewLine + url;
        return new SentinelRefusalNotice(cause, page.Title, msg, url);
    }

    /// <summary>The start-up check: true when the start may go on. A refusal is reported, and
    /// unless the output is captured the user is asked whether to open the update page.</summary>
    public static bool PassAtStart(SentinelStartParts parts)
    {
        // Desktop-less or uninstalled runs skip the check entirely and always pass.
        ArgumentNullException.ThrowIfNull(parts);
        if (!parts.Installed || !parts.Desktop) return true;
        SentinelProbeResult probe;
        try
        {
            // Any exception while probing lets the start go on, so a broken probe never blocks the
            // program. The failure is logged as an error.
            probe = parts.Probe();
        }
        catch (Exception e)
        {
            parts.Report(LogLevel.Error, "Sentinel check failed (" + e.Message + "); the start goes on.");
            return true;
        }
        if (probe.Granted) return true;
        // The runtime state is read only after a refusal, so a granted start never touches the
        // manager's file.
        var notice = Compose(probe, parts.ReadRuntime(), parts.Culture, parts.UpdatePageUrl);
        parts.Report(LogLevel.Critical, "The Sentinel refused the start." + Environment.NewLine + notice.Message);
        // Captured output means no one can answer, so the question is skipped. The page opens only
        // when the user agrees and a URL was kept.
        if (!parts.OutputCaptured && parts.Ask(notice) && notice.PageUrl != null)
            parts.OpenPage(notice.PageUrl);
        // Every refusal stops the start, whether or not the page was opened.
        return false;
    }

    /// <summary>A status, or null for a negative value (no response).</summary>
    private static int? ToStatus(int status) => status >= 0 ? status : null;

    /// <summary>The build number of a version: its first segment of at least five digits.</summary>
    private static long? ToKey(string? version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        // The first qualifying segment wins. Example: "32.2.1.202638" gives 202638, because the
        // first three segments are shorter than five digits.
        foreach (var segment in version.Split('.'))
        {
            // NumberStyles.None rejects signs, spaces and separators. A segment that overflows a
            // long fails to parse, and the scan moves on to the next segment.
            if (segment.Length >= 5
                && long.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out var key))
                return key;
        }
        // No segment of five or more digits means the version has no build number, and the caller
        // treats it as Unknown.
        return null;
    }

    /// <summary>The page for the language of <paramref name="culture"/>; English for any other.</summary>
    private static RefusalLanguage PageOf(CultureInfo? culture) => LanguageOf(culture) switch
    {
        "zh-Hant" => TraditionalChinese,
        "zh-Hans" => SimplifiedChinese,
        "fr" => French,
        "es" => Spanish,
        _ => English,
    };

    /// <summary>The text of one language's page; a status reads "none" for no response.</summary>
    private sealed class RefusalLanguage
    {
        public required string Title;
        public required string Lead;
        public required Dictionary<SentinelRefusalCause, string> Explanation;
        public required string Diagnostic;
        public required string None;
        public required Dictionary<int, string> Status;
        public required string Link;
        /// <summary>
        /// Status numbers are written with the invariant culture. A null status shows the page's
        /// own word for "none".
        /// </summary>
        public string StatusText(int? status) => status is { } s ? s.ToString(CultureInfo.InvariantCulture) : None;
        /// <summary>
        /// The English text is the default. The French and Chinese pages replace it with their own,
        /// while the Spanish page keeps this English sentence.
        /// </summary>
        public string Advice_ = " Advice from the Sentinel License Manager: {0}";
    }
}
