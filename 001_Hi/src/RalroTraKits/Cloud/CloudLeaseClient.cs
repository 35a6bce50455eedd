/*
 * Runs the client side of cloud licensing for one data directory. It keeps the device key and
 * device record, the chain file, the lease files, the held-lease cache and the lock files that let
 * processes sharing the directory coordinate. The constructor turns options into timeouts, paths
 * and an HTTP client over the configured servers, and the static StartAsync swaps the new instance
 * into Current. Loading an identity depends on the holder flag: the holder may rekey and then wipe
 * the chain, lease and cache, while other processes only open the existing key. Chain writes
 * happen under the usage lock and reconcile step totals with whatever another process last wrote
 * to disk, and retiring a chain queues its final totals before the file is deleted.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Hi.Cbtr;
using Hi.Licenses;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
///   The cloud-licensing client: it holds the device identity, the chain and the lease cache
///   under its data directory.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class CloudLeaseClient : IDisposable {
    public const int SyncMinutes = 10;

    public const double SyncJitter = 0.10;

    public const int ConnectTimeoutSeconds = 5;

    public const int RequestTimeoutSeconds = 20;

    /// <summary>
    /// Default for StickConvexTimeout when the options give none; the constructor also sets
    /// PrefetchRetryAfter to a third of it.
    /// </summary>
    public const int StickConvexTimeoutSeconds = 30;

    public const int NegativeCacheSeconds = 30;

    public const int PrefetchPerSync = 20;

    public const int PrefetchAskSeconds = 10;

    public const int PrefetchRetrySeconds = 60;

    public const int SecondaryPollSeconds = 10;

    /// <summary>
    /// IsJustIssued treats a lease record received fewer than this many seconds ago as fresh.
    /// </summary>
    public const int FreshLeaseSeconds = 60;

    public const int OfflineRetrySeconds = 30;

    public const int ExpiredRetrySeconds = 60;

    public const int HighWaterSeconds = 60;

    public const int ExitBudgetSeconds = 3;

    public const int SessionEndBudgetSeconds = 2;

    public const int LockRetrySeconds = 3;

    public const int SessionProbeTries = 4;

    public const int UsageFlushSeconds = 10;

    public const int UsageLockSeconds = 1;

    public const int EarlySyncSeconds = 60;

    public const int MaxQueuedReports = 200;

    public const int MaxReportsPerRequest = 50;

    public const int ConsentCacheSeconds = 60;

    public const string UsageLockFileName = "usage.lock";

    private const int SafeMinMessageConcurrency = 200;

    private const int LockAttempts = 3;

    public const string DefaultDeviceKeyName = "RalroTra-Cloud-Device";

    public const string HolderLockFileName = "holder.lock";

    public const string UsersLockFileName = "users.lock";

    public const string UpdateRalroTraText = "this RalroTra is too old for the licence server's key: update RalroTra";

    /// <summary>ERROR_SHARING_VIOLATION as an HRESULT.</summary>
    private const int HrSharingViolation = unchecked((int)0x80070020);

    /// <summary>ERROR_LOCK_VIOLATION as an HRESULT.</summary>
    private const int HrLockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// Assigned only by the static StartAsync, after the new client's start has completed; any
    /// previous instance is disposed first.
    /// </summary>
    public static CloudLeaseClient? Current {
        get; private set;
    }

    // ---- construction ----------------------------------------------------------------------

    private readonly CloudConfig Config;

    private readonly ILogger Logger;

    private readonly ILeaseInstaller Installer;

    private readonly CloudClientOptions Options;

    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller holds it at a time; the same
    /// holds for FlushSemaphore and PrefetchGate.
    /// </summary>
    private readonly SemaphoreSlim SyncSemaphore = new(1, 1);

    private readonly SemaphoreSlim FlushSemaphore = new(1, 1);

    private readonly Func<DateTime> Now;

    private readonly Func<double> Jitter;

    private readonly TimeSpan StickConvexTimeout;

    private readonly CloudHttp Http;

    private readonly string Version;

    private string? ProblemNote;

    private string? ProblemDetail;

    /// <summary>
    /// Keyed with ordinal comparison by the prefetch cell path; ResetCache empties it together with
    /// the cache directory.
    /// </summary>
    private readonly ConcurrentDictionary<string, PolicyDenial> PrefetchNegative = new(StringComparer.Ordinal);

    private readonly SemaphoreSlim PrefetchGate = new(1, 1);

    private readonly TimeSpan PrefetchRetryAfter;

    private readonly TimeSpan PrefetchRetry;

    private readonly Func<GeneralApt, CloudStickConvexToken> StickConvexTokenProvider;

    private readonly Random JitterRandom = new();

    /// <summary>How often the usage queue flushes.</summary>
    private readonly TimeSpan UsageFlushInterval;

    /// <summary>The wait for the cross-process usage lock.</summary>
    private readonly TimeSpan UsageLockWait;

    private readonly string DataDir;

    private readonly string DeviceKeyName;

    private readonly string ResolvedPortalUrl;

    private DeviceIdentity? Device;

    private string? DeviceKeyNote;

    private string? MachineHardwareId;

    private string? HardwareIdReadNote;

    private FileStream? HolderLock;

    private FileStream? UsersLock;

    /// <summary>
    /// IsHolder exposes this flag. DropChain reports an outcome only when it is set, and
    /// LoadIdentity uses it to choose between creating and merely opening the identity.
    /// </summary>
    private volatile bool Holder;

    private ChainRecord? Chain;

    private volatile string? LeaseToken;

    private LeasePayload? Lease;

    private LeaseStateRecord? LeaseRecord;

    private volatile CloudLeaseState State = CloudLeaseState.None;

    private volatile string? StateError;

    private DateTime? StateErrorUtc;

    private DateTime? StateReceived;

    private bool Signal;

    private int ToldSignals;

    private CancellationTokenSource? PrefetchStop;

    private Task? PrefetchTask;

    private volatile Func<IReadOnlyList<GeneralApt>?>? Snapshot;

    private long ForcedSyncJustAfter;

    private int NoticeSocketDisposed;

    private CancellationTokenSource? UsageFlushStop;

    private Task? UsageFlushTask;

    private int ShutdownFlushed;

    // ---- lifecycle wiring ------------------------------------------------------------------

    private PowerModeChangedEventHandler? PowerHandler;

    private SessionEndingEventHandler? SessionEndingHandler;

    private SessionEndedEventHandler? SessionEndedHandler;

    private bool Disposed;

    private bool Parked;

    private volatile bool InSessionFlag;

    private bool SignInNeeded;

    private DateTime? LeaseStamp;

    private DateTime? ChainStamp;

    private DateTime? LeaseStateStamp;

    /// <summary>
    /// Time of the next sync, read with Volatile.Read in the same millisecond units as NowTicks;
    /// zero means no sync is scheduled.
    /// </summary>
    private long NextAt;

    private int OfflineRetries;

    private volatile ConsentRecord? ConsentCache;

    private long? RetiredStepsTotal;

    private string? RetiredLogin;

    private long RetiredFeedbackStepsTotal;

    private volatile CloudUsageSent? UsageSent;

    private DateTime? LastPull;

    private LeasePayload? PendingLease;

    private bool Stuck;

    private DateTime? LastPrefetch;

    private DateTime HighWaterSinceUtc;

    /// <summary>
    /// Set when steps another process wrote to the chain file still have to be added to the
    /// in-memory chain; clearing it together with ChainBaseline stops further merges.
    /// </summary>
    private bool ChainMergePending;

    /// <summary>
    /// Snapshot of the on-disk chain that MergeForeignSteps and RefreshBaseline measure growth
    /// against; only increases beyond it count as another process's steps.
    /// </summary>
    private ChainRecord? ChainBaseline;

    private volatile bool UsageQueueDirty;

    private readonly object InSessionLock = new();

    private readonly object SignalGate = new();

    private volatile TaskCompletionSource LoopWake = CreateWakeSignal();

    private volatile TaskCompletionSource HoursSemaphoreChanged = CreateWakeSignal();

    /// <summary>
    ///   The shared cache under the local application data folder — where the chain, the lease
    ///   cache and the device record live.
    /// </summary>
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CloudPaths.VendorDirName, CloudPaths.DirName);

    /// <summary>
    /// Copies options into fields, using the named constants as defaults for every value the
    /// options leave null. It throws ArgumentException when the config lists no servers, so every
    /// constructed client has a working HTTP client.
    /// </summary>
    private CloudLeaseClient(CloudConfig config, ILogger logger, ILeaseInstaller installer, CloudClientOptions options) {
        Config = config;
        Logger = logger;
        Installer = installer;
        Options = options;
        // A test clock can be injected through UtcNow; otherwise the static lambda reads
        // DateTime.UtcNow on each call.
        Now = options.UtcNow ?? (static () => DateTime.UtcNow);
        Jitter = options.Jitter;
        IReadOnlyList<CloudServer> servers;
        StickConvexTimeout = options.StickConvexTimeout ?? TimeSpan.FromSeconds(StickConvexTimeoutSeconds);
        PrefetchRetry = options.PrefetchRetry ?? TimeSpan.FromSeconds(PrefetchRetrySeconds);
        // With the default 30 second StickConvexTimeout this gives 10 seconds.
        PrefetchRetryAfter = StickConvexTimeout / 3d;
        UsageFlushInterval = options.UsageFlushInterval ?? TimeSpan.FromSeconds(UsageFlushSeconds);
        UsageLockWait = options.UsageLockWait ?? TimeSpan.FromSeconds(UsageLockSeconds);
        DataDir = options.DataDirectory ?? DefaultDataDirectory;
        DeviceKeyName = options.DeviceKeyName ?? DefaultDeviceKeyName;
        Version = typeof(CloudLeaseClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        servers = config.OrderedServers();
        if (servers.Count == 0) {
            throw new ArgumentException("at least one licence server is required", nameof(config));
        }

        Http = new CloudHttp(servers, "RalroTra/" + Version + " cloud-licensing", options.HttpHandler, logger);
        ResolvedPortalUrl = config.EffectivePortalUrl();
        StickConvexTokenProvider = ProvideStickConvexToken;
    }

    public string DataDirectory => DataDir;

    public string PortalUrl => ResolvedPortalUrl;

    public bool IsHolder => Holder;

    public bool InSession => InSessionFlag;

    /// <summary>
    /// Clamps at zero, so a sync that is already due reports TimeSpan.Zero rather than a negative
    /// wait; null means nothing is scheduled.
    /// </summary>
    public TimeSpan? NextSyncIn {
        get {
            long next = Volatile.Read(ref NextAt);
            if (next != 0L) {
                return TimeSpan.FromMilliseconds(Math.Max(0L, next - NowTicks));
            }

            return null;
        }
    }

    /// <summary>
    /// Prefers the in-memory copy and reads the usage queue file only when nothing has been cached.
    /// </summary>
    public CloudUsageSent LastUsageSent => UsageSent ?? ReadUsageQueue().LastSent;

    public string? MidB64u => Device?.MidB64u;

    public string ClientVersion => Version;

    /// <summary>
    /// Reads Disposed under InSessionLock, the lock that also guards UsersLock.
    /// </summary>
    public bool IsShutDown { get { lock (InSessionLock) return Disposed; } }

    private string DeviceFile => Path.Combine(DataDirectory, CloudPaths.DeviceFileName);

    private string ChainFile => Path.Combine(DataDirectory, CloudPaths.ChainFileName);

    private string LeaseFile => Path.Combine(DataDirectory, CloudPaths.LeaseFileName);

    private string LeaseStateFile => Path.Combine(DataDirectory, CloudPaths.LeaseStateFileName);

    private string CacheDir => Path.Combine(DataDirectory, CloudPaths.CacheDirName);

    private string UsageQueueFile => Path.Combine(DataDirectory, CloudPaths.UsageQueueFileName);

    private string UsersFile => Path.Combine(DataDirectory, CloudPaths.UsersFileName);

    private string ConsentFile => Path.Combine(DataDirectory, CloudPaths.ConsentFileName);

    private string HolderLockPath => Path.Combine(DataDirectory, HolderLockFileName);

    private string UsersLockPath => Path.Combine(DataDirectory, UsersLockFileName);

    /// <summary>The held-cache filename for a lease's id.</summary>
    private string HeldCachePath(string leaseId) =>
        Path.Combine(CacheDir, leaseId + CloudPaths.HeldCacheSuffix);

    /// <summary>An off-machine prefetch cell's held-cache file name — also its negative-cache key.</summary>
    private string PrefetchCellPath(string cellFile) =>
        Path.Combine(CacheDir, cellFile + CloudPaths.PrefetchSuffix);

    private static TimeSpan RequestTimeout => TimeSpan.FromSeconds(RequestTimeoutSeconds);

    /// <summary>Starts a client against <paramref name="config"/>.</summary>
    public static async Task<CloudStartResult> StartAsync(
        CloudConfig config, ILogger logger, ILeaseInstaller? installer = null,
        CloudClientOptions? options = null, bool handedOver = false) {
        // The previous client is disposed before the new one is built, and Current changes only
        // after the instance start has been awaited; a missing installer falls back to an
        // in-memory one.
        Current?.Dispose();
        CloudLeaseClient client = new(config, logger, installer ?? new InMemoryLeaseInstaller(logger), options ?? new CloudClientOptions());
        client.HandedOverFlag = handedOver;
        CloudStartResult result = await client.StartAsync(false).ConfigureAwait(false);
        result.HandedOver = handedOver;
        Current = client;
        return result;
    }

    /// <summary>
    /// Clears only the in-memory chain, token and state; the files stay. It returns SignInRequired
    /// to the holder and null to any other process, so only the holder reports the outcome.
    /// </summary>
    private CloudSyncOutcome? DropChain(bool signInNeeded) {
        Chain = null;
        LeaseToken = null;
        State = CloudLeaseState.None;
        SignInNeeded = signInNeeded;
        if (!Holder) {
            return null;
        }

        return CloudSyncOutcome.SignInRequired;
    }

    /// <summary>
    /// Reads the current stamp of the lease, chain and lease-state files into the fields that hold
    /// them.
    /// </summary>
    private void RestampFiles() {
        LeaseStamp = CloudFiles.Stamp(LeaseFile);
        ChainStamp = CloudFiles.Stamp(ChainFile);
        LeaseStateStamp = CloudFiles.Stamp(LeaseStateFile);
    }

    /// <summary>
    /// True only for a Valid lease whose record arrived less than FreshLeaseSeconds ago and whose
    /// recorded issue times match the lease. For example, a record received 45 seconds ago passes
    /// the age check, while one received exactly 60 seconds ago fails it.
    /// </summary>
    private bool IsJustIssued() {
        if (State != CloudLeaseState.Valid || LeaseRecord == null
                || (Now() - LeaseRecord.ReceivedUtc).TotalSeconds >= FreshLeaseSeconds) {
            return false;
        }

        // A recorded token issue time that differs from the current lease's means the record
        // belongs to another token.
        if (LeaseRecord.TokenIssuedAt.HasValue && LeaseRecord.TokenIssuedAt != Lease?.IssuedAt) {
            return false;
        }

        // Needs a nonzero step grant and both receipt totals; only then does the feedback token's
        // issue time decide. Otherwise the result is false.
        if (Lease?.StepGrant != 0L
                && LeaseRecord.StepsTotalAtReceipt.HasValue
                && LeaseRecord.FeedbackStepsTotalAtReceipt.HasValue) {
            return LeaseRecord.FeedbackTokenIssuedAt == Lease?.IssuedAt;
        }

        return false;
    }

    /// <summary>
    /// HasLease counts an Expired lease as well as a Valid one, so it means that some lease is
    /// present, not that the lease is usable.
    /// </summary>
    private CloudStartResult CurrentResult() {
        CloudLeaseState state = EffectiveState();
        return new CloudStartResult {
            HasLease = state is CloudLeaseState.Valid or CloudLeaseState.Expired,
            State = state,
            Info = Info,
            IsHolder = Holder
        };
    }

    /// <summary>
    /// The installer's view wins when it has already expired a lease this client still marks as
    /// Valid.
    /// </summary>
    private CloudLeaseState EffectiveState() {
        CloudLeaseState state = State;
        if (state == CloudLeaseState.Valid && Installer.State == LeaseState.Expired) {
            return CloudLeaseState.Expired;
        }

        return state;
    }

    /// <summary>
    /// Reads the hardware id first because both identity paths compare it with the device record.
    /// Key-store and file failures leave Device null and publish the note as StateError with its
    /// time rather than throwing.
    /// </summary>
    private void LoadIdentity(bool keepKey) {
        ReadHardwareId();
        try {
            if (Holder) {
                OpenOrCreateIdentity(keepKey);
            } else {
                OpenIdentityAsUser();
            }
        } catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or PlatformNotSupportedException) {
            Device = null;
            DeviceKeyNote = "the cloud licensing device key could not be opened: " + exception.Message;
            StateError = DeviceKeyNote;
            StateErrorUtc = Now();
            Logger.LogError(exception, "cloud licensing identity failed: {Note}", DeviceKeyNote);
        }
    }

    /// <summary>
    /// A provider in the options takes precedence over reading the machine; a null from either
    /// leaves MachineHardwareId null with a note explaining why.
    /// </summary>
    private void ReadHardwareId() {
        if (Options.HardwareId != null) {
            MachineHardwareId = Options.HardwareId();
            HardwareIdReadNote = MachineHardwareId == null ? "the hardware id provider returned no value" : null;
        } else {
            MachineHardwareId = HardwareId.TryRead(out HardwareIdReadNote);
        }

        if (MachineHardwareId == null) {
            Logger.LogWarning("hardware id unavailable: {Note}", HardwareIdReadNote);
        }
    }

    /// <summary>
    /// Decides whether to keep or recreate the device key, then brings the device record in line
    /// with it. For example, take a version 1 record with no hardware id, a chain with Remember
    /// set, and a server that rejects the key: no rekey reason is set, the key is opened, the mid
    /// matches, and the record is upgraded in place to version 2.
    /// </summary>
    private void OpenOrCreateIdentity(bool keepKey) {
        DeviceRecord? record = CloudFiles.ReadJson<DeviceRecord>(DeviceFile, Logger);
        // Records older than version 2 predate the hardware binding. A hardware change counts only
        // when both the recorded and the current id are known, and the comparison ignores case.
        bool outdated = record != null && record.Version < 2;
        bool moved = record?.HardwareId != null && MachineHardwareId != null
            && !string.Equals(record.HardwareId, MachineHardwareId, StringComparison.OrdinalIgnoreCase);
        bool keep = keepKey;
        if (!keep && (moved || outdated)) {
            // Any answer other than false from DeviceAccepted, including no answer, keeps the key.
            if (DeviceAccepted() != false) {
                keep = true;
                Logger.LogInformation("keeping the device key ({Reason}): the server still accepts it",
                    moved ? "hardware id changed" : "device record outdated");
            }
        }

        string? rekeyReason = null;
        if (moved && !keep) {
            rekeyReason = "hardware_changed";
            Logger.LogWarning("device record hardware id {Recorded} does not match this machine's {Current}; rekeying",
                record!.HardwareId, MachineHardwareId);
        } else if (outdated && !keep) {
            // An outdated record alone triggers a rekey only when there is no remembered chain to
            // preserve.
            ChainRecord? chain = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
            if (chain == null || !chain.Remember) {
                rekeyReason = "record_outdated";
                Logger.LogInformation("device record predates the hardware binding; rekeying");
            }
        }

        // Recreate replaces the key outright; OpenOrCreate reuses it when it exists.
        Device = rekeyReason != null ? DeviceKey.Recreate(DeviceKeyName) : DeviceKey.OpenOrCreate(DeviceKeyName);
        if (Device.Replaced != null) {
            rekeyReason ??= "key_replaced";
            Logger.LogWarning("device key {KeyName} was replaced: {Replaced}", DeviceKeyName, Device.Replaced);
        }

        // Same mid and not newly created means the key survived, so only the record may need
        // updating.
        if (record != null && record.MidB64u == Device.MidB64u && !Device.Created) {
            // Returns without writing when the key was kept, or when the record is current and
            // already holds a hardware id (or none can be read).
            if (keep || !outdated && (record.HardwareId != null || MachineHardwareId == null)) {
                return;
            }

            record.Version = 2;
            record.HardwareId = MachineHardwareId;
            record.KeyName ??= DeviceKeyName;
            TryWrite(() => CloudFiles.WriteJson(DeviceFile, record, Logger), CloudPaths.DeviceFileName);
            Logger.LogInformation("device record upgraded (hardware id {HardwareId})", MachineHardwareId ?? "(none)");
            return;
        }

        // Without an earlier reason, a mid change is blamed on a newly created key or on a changed
        // one.
        if (record != null && rekeyReason == null) {
            rekeyReason = Device.Created ? "key_created" : "key_changed";
        }

        // Logs the warning only when there was something to lose: a prior record, a chain file or
        // a lease file.
        if (record != null || CloudFiles.Exists(ChainFile) || CloudFiles.Exists(LeaseFile)) {
            Logger.LogWarning("device key {KeyName} now has mid {Mid} (was {PreviousMid}, reason {Reason}); dropping chain, lease and cache",
                DeviceKeyName, Device.MidB64u, record?.MidB64u ?? "(none)", rekeyReason ?? "unknown");
        }

        // The chain, lease and cache are bound to the previous mid, so they are dropped before the
        // fresh record names the new key; PreviousMidB64u keeps the old mid for reference.
        ClearChain();
        ClearLease();
        ResetCache();
        DateTime now = Now();
        DeviceRecord fresh = new() {
            Version = 2,
            KeyName = DeviceKeyName,
            MidB64u = Device.MidB64u,
            SpkiB64u = Device.SpkiB64u,
            CreatedUtc = now,
            HardwareId = MachineHardwareId,
            PreviousMidB64u = record?.MidB64u,
            RekeyReason = rekeyReason,
            RekeyedUtc = rekeyReason == null ? null : now
        };
        TryWrite(() => CloudFiles.WriteJson(DeviceFile, fresh, Logger), CloudPaths.DeviceFileName);
    }

    /// <summary>
    /// Never creates or replaces a key; on failure it only surfaces the note as StateError.
    /// </summary>
    private void OpenIdentityAsUser() {
        TryOpenIdentity();
        if (Device == null) {
            StateError = DeviceKeyNote;
            StateErrorUtc = Now();
        }
    }

    /// <summary>
    /// Returns true only when a usable identity is opened whose mid differs from the current
    /// Device's, including the first successful open. An open error, a changed hardware id or a mid
    /// that does not match the record sets Device to null with a note.
    /// </summary>
    private bool TryOpenIdentity() {
        try {
            DeviceRecord? record = CloudFiles.ReadJson<DeviceRecord>(DeviceFile, Logger);
            DeviceIdentity? identity = DeviceKey.TryOpen(DeviceKeyName, out string? error);
            bool moved = record?.HardwareId != null && MachineHardwareId != null
                && !string.Equals(record.HardwareId, MachineHardwareId, StringComparison.OrdinalIgnoreCase);
            string? problem = identity == null
                ? error
                : moved
                    ? "the hardware id changed"
                    : record != null && record.MidB64u != identity.MidB64u
                        ? "the device key does not match the device record"
                        : null;
            if (problem != null) {
                string note = "the cloud licensing device key is not usable (" + problem + ")";
                // Logs only when the note changes, so repeated attempts that hit the same problem
                // stay quiet.
                if (DeviceKeyNote != note) {
                    Logger.LogInformation("device identity unavailable: {Note}", note);
                }

                Device = null;
                DeviceKeyNote = note;
                return false;
            }

            bool changed = Device == null || Device.MidB64u != identity!.MidB64u;
            if (changed) {
                Logger.LogInformation("device identity opened: {Mid}{Previous}",
                    identity!.MidB64u, Device == null ? "" : " (was " + Device.MidB64u + ")");
            }

            Device = identity;
            DeviceKeyNote = null;
            return changed;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogWarning("could not read the device identity: {Message}", exception.Message);
            return false;
        }
    }

    /// <summary>
    /// FileShare.None makes the open exclusive across processes. An IO failure, such as another
    /// process already holding the file, returns false, and an already open lock returns true
    /// without reopening.
    /// </summary>
    private bool OpenHolderLock() {
        if (HolderLock != null) {
            return true;
        }

        try {
            Directory.CreateDirectory(DataDirectory);
            HolderLock = new FileStream(HolderLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1);
            return true;
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    private void LeaveSession() {
        InSessionFlag = false;
        ReleaseUsersLock();
    }

    /// <summary>
    /// Swaps the stream out under InSessionLock and disposes it outside the lock, so the stream is
    /// taken once even when callers race.
    /// </summary>
    private void ReleaseUsersLock() {
        FileStream? usersLock;
        lock (InSessionLock) {
            usersLock = UsersLock;
            UsersLock = null;
        }

        usersLock?.Dispose();
    }

    /// <summary>
    /// Opens and immediately closes the users lock with FileShare.None; the open fails, giving
    /// false, while any other process keeps a handle to the file.
    /// </summary>
    private bool ProbeUsersLock() {
        try {
            using (new FileStream(UsersLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1)) {
                return true;
            }
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>
    /// Unlike LeaveSession, this also gives up the holder lock.
    /// </summary>
    private void ReleaseLocks() {
        InSessionFlag = false;
        ReleaseUsersLock();
        HolderLock?.Dispose();
        HolderLock = null;
    }

    /// <summary>
    /// Turns IO and access failures into a warning and a false result; other exceptions propagate.
    /// </summary>
    private bool TryWrite(Action write, string name) {
        try {
            write();
            return true;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogWarning("could not write {File}: {Message}", name, exception.Message);
            return false;
        }
    }

    private void SaveChain() {
        WriteChain(false, UsageLockWait, CancellationToken.None);
    }

    /// <summary>
    /// Writes the in-memory chain under the usage lock, or deletes the file when there is no chain.
    /// In toQueue mode the totals currently on disk are first copied into the usage queue as the
    /// last chain totals, and then the file is overwritten. Otherwise the same chain takes the
    /// larger total per counter, so disk 120 and memory 100 give 120. A different on-disk chain
    /// goes through MergeForeignSteps, and the pending merge is cleared afterwards.
    /// </summary>
    private void WriteChain(bool toQueue, TimeSpan wait, CancellationToken token) {
        using (TakeUsageLock(wait, token)) {
            ChainRecord? chain = Chain;
            if (chain == null) {
                CloudFiles.TryDelete(ChainFile, Logger);
                return;
            }

            ChainRecord? onDisk = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
            if (toQueue) {
                if (onDisk != null) {
                    UsageQueueRecord queue = ReadUsageQueue();
                    queue.LastChainStepsTotal = onDisk.StepsTotal;
                    queue.LastChainLogin = onDisk.Login;
                    queue.LastChainNonceB64u = onDisk.NonceB64u;
                    queue.LastChainFeedbackStepsTotal = onDisk.FeedbackStepsTotal;
                    queue.LastChainFeedbackNonceB64u = onDisk.NonceB64u;
                    CloudFiles.WriteJson(UsageQueueFile, queue, Logger);
                    UsageQueueDirty = false;
                }
            } else if (IsSameChain(chain, onDisk)) {
                if (onDisk!.StepsTotal > chain.StepsTotal) {
                    chain.StepsTotal = onDisk.StepsTotal;
                }

                if (onDisk.FeedbackStepsTotal > chain.FeedbackStepsTotal) {
                    chain.FeedbackStepsTotal = onDisk.FeedbackStepsTotal;
                }

                // Keeps the on-disk Extra only when memory has none.
                chain.Extra ??= onDisk.Extra;
            } else {
                MergeForeignSteps(chain, onDisk);
            }

            CloudFiles.WriteJson(ChainFile, chain, Logger);
            ChainMergePending = false;
            ChainBaseline = null;
        }
    }

    /// <summary>
    /// Adds only the growth beyond the baseline and then moves the baseline up, so the same foreign
    /// steps are never added twice. For example, baseline 50, disk 80 and memory 200 give memory
    /// 230 and baseline 80; feedback steps are added only when they grew.
    /// </summary>
    private void MergeForeignSteps(ChainRecord chain, ChainRecord? onDisk) {
        if (!ChainMergePending || !AdvancedSinceBaseline(onDisk)) {
            return;
        }

        chain.StepsTotal += onDisk!.StepsTotal - ChainBaseline!.StepsTotal;
        ChainBaseline.StepsTotal = onDisk.StepsTotal;
        if (onDisk.FeedbackStepsTotal > ChainBaseline.FeedbackStepsTotal) {
            chain.FeedbackStepsTotal += onDisk.FeedbackStepsTotal - ChainBaseline.FeedbackStepsTotal;
            ChainBaseline.FeedbackStepsTotal = onDisk.FeedbackStepsTotal;
        }
    }

    /// <summary>
    /// Counts growth only for the same login and nonce as the baseline; with no baseline or no file
    /// it returns false.
    /// </summary>
    private bool AdvancedSinceBaseline(ChainRecord? onDisk) {
        if (onDisk != null) {
            ChainRecord? baseline = ChainBaseline;
            if (baseline != null && string.Equals(onDisk.Login, baseline.Login, StringComparison.Ordinal)
                    && onDisk.NonceB64u == baseline.NonceB64u) {
                return onDisk.StepsTotal > baseline.StepsTotal || onDisk.FeedbackStepsTotal > baseline.FeedbackStepsTotal;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the baseline up to the disk without changing the in-memory chain, so steps already on
    /// disk are not added again by a later merge. A read failure leaves the baseline as it was.
    /// </summary>
    private void RefreshBaseline() {
        ChainRecord? onDisk;
        try {
            onDisk = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogDebug("could not re-read the chain file: {Message}", exception.Message);
            return;
        }

        if (AdvancedSinceBaseline(onDisk)) {
            ChainBaseline!.StepsTotal = onDisk!.StepsTotal;
            ChainBaseline.FeedbackStepsTotal = Math.Max(ChainBaseline.FeedbackStepsTotal, onDisk.FeedbackStepsTotal);
        }
    }

    /// <summary>
    /// Performs a pending merge immediately and writes the result; IO failures are logged and leave
    /// the merge pending.
    /// </summary>
    private void FlushPendingMerge() {
        ChainRecord? chain = Chain;
        if (!ChainMergePending || chain == null) {
            return;
        }

        try {
            MergeForeignSteps(chain, CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger));
            CloudFiles.WriteJson(ChainFile, chain, Logger);
            ChainMergePending = false;
            ChainBaseline = null;
            Logger.LogWarning("merged another process's chain steps into the chain file");
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogWarning("could not merge the chain file: {Message}", exception.Message);
        }
    }

    private void ClearChain() {
        RetireChain(null);
    }

    /// <summary>
    /// Clears the chain in memory, queues the retired chain's final totals and deletes the chain
    /// file. Totals start from the retiring chain plus the meter's pending steps and are raised to
    /// the disk's total or the queue's last total when either is larger for the same chain. For
    /// example, retiring 100 with 5 pending and a disk total of 130 gives 135, and a queue total of
    /// 140 then gives 145.
    /// </summary>
    private void RetireChain(ChainRecord? retiring) {
        // Read once so the same answer decides both whether to append closed reports and whether
        // to reopen them after a failure.
        bool reportClosed = AnalyticsEnabled;
        Chain = null;
        ChainMergePending = false;
        ChainBaseline = null;
        // Pending usage is taken from the meter only when a chain is being retired; ClearChain
        // passes null and takes nothing.
        UsagePending? pending = retiring != null ? UsageMeter.TakePending(false) : null;
        long pendingSteps = pending?.Steps ?? 0L;
        long stepsTotal = (retiring?.StepsTotal ?? 0L) + pendingSteps;
        long pendingFeedback = pending?.FeedbackSteps ?? 0L;
        long feedbackTotal = (retiring?.FeedbackStepsTotal ?? 0L) + pendingFeedback;
        bool queued = false;
        try {
            using (FileStream? usageLock = TakeUsageLock(UsageLockWait, CancellationToken.None)) {
                if (retiring != null) {
                    ChainRecord? onDisk = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
                    if (IsSameChain(retiring, onDisk) && onDisk!.StepsTotal > retiring.StepsTotal) {
                        stepsTotal = onDisk.StepsTotal + pendingSteps;
                    }

                    if (IsSameChain(retiring, onDisk) && onDisk!.FeedbackStepsTotal > retiring.FeedbackStepsTotal) {
                        feedbackTotal = onDisk.FeedbackStepsTotal + pendingFeedback;
                    }

                    UsageQueueRecord queue = ReadUsageQueue();
                    if (queue.LastChainStepsTotal is long lastSteps
                            && lastSteps > stepsTotal - pendingSteps && SameChainAsQueue(queue, retiring)) {
                        stepsTotal = lastSteps + pendingSteps;
                    }

                    // Feedback totals are raised from the queue only when its feedback nonce
                    // matches its chain nonce.
                    if (queue.LastChainFeedbackStepsTotal is long lastFeedback
                            && lastFeedback > feedbackTotal - pendingFeedback && SameChainAsQueue(queue, retiring)
                            && queue.LastChainFeedbackNonceB64u == queue.LastChainNonceB64u) {
                        feedbackTotal = lastFeedback + pendingFeedback;
                    }

                    queue.LastChainStepsTotal = stepsTotal;
                    queue.LastChainLogin = retiring.Login;
                    queue.LastChainNonceB64u = retiring.NonceB64u;
                    queue.LastChainFeedbackStepsTotal = feedbackTotal;
                    queue.LastChainFeedbackNonceB64u = retiring.NonceB64u;
                    AppendReports(queue, reportClosed ? pending?.Closed : null);
                    CloudFiles.WriteJson(UsageQueueFile, queue, Logger);
                    UsageQueueDirty = false;
                    queued = true;
                }

                CloudFiles.TryDelete(ChainFile, Logger);
            }
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogWarning("could not queue the retired chain: {Message}", exception.Message);
            // The chain file is deleted even when queueing failed.
            CloudFiles.TryDelete(ChainFile, Logger);
        }

        if (retiring == null) {
            return;
        }

        // When the queue write failed, closed reports are handed back to the meter with zero steps
        // so they are not lost.
        if (!queued && reportClosed) {
            List<UsageReportDraft>? closed = pending?.Closed;
            if (closed != null && closed.Count > 0) {
                UsageMeter.ReopenOnFailure(new UsagePending { Steps = 0L, Closed = closed });
            }
        }

        RetiredStepsTotal = stepsTotal;
        RetiredFeedbackStepsTotal = feedbackTotal;
        RetiredLogin = retiring.Login;
        Logger.LogInformation("retired the chain for {Login} at {StepsTotal} steps", retiring.Login, stepsTotal);
    }

    /// <summary>
    /// A queue with no recorded nonce never matches; otherwise the login must match and the nonce
    /// must equal the chain's current or next nonce.
    /// </summary>
    private static bool SameChainAsQueue(UsageQueueRecord queue, ChainRecord chain) {
        return queue.LastChainNonceB64u != null
            && string.Equals(queue.LastChainLogin, chain.Login, StringComparison.Ordinal)
            && (queue.LastChainNonceB64u == chain.NonceB64u || queue.LastChainNonceB64u == chain.NextNonceB64u);
    }

    /// <summary>
    /// Clears the in-memory lease and both lease files; the held-lease cache is left to ResetCache.
    /// </summary>
    private void ClearLease() {
        LeaseToken = null;
        Lease = null;
        LeaseRecord = null;
        CloudFiles.TryDelete(LeaseFile, Logger);
        CloudFiles.TryDelete(LeaseStateFile, Logger);
    }

    /// <summary>
    /// Deletes the cache directory recursively and recreates it empty; the negative prefetch cache
    /// is cleared even when the deletion fails.
    /// </summary>
    private void ResetCache() {
        try {
            if (Directory.Exists(CacheDir)) {
                Directory.Delete(CacheDir, true);
            }

            Directory.CreateDirectory(CacheDir);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.LogWarning("could not reset the lease cache: {Message}", exception.Message);
        }

        PrefetchNegative.Clear();
    }
}
