/*
 * Builds the whole object graph in one of two ways: the real constructor wires up the
 * Windows-backed services, the settings file and the usual-memory file, while the demo constructor
 * takes every service from a DemoComposition. Three handlers on Metrics.SnapshotReady drive growth
 * watching, in-use tracking and learning of the usual memory. The learned memory is saved at most
 * every ten minutes, and once more in Dispose. The protection level is stored as an int, read and
 * written through Volatile, so actions pick up a change at once. Callers go through Create or
 * CreateDemo, since both constructors are private.
 */
using System.IO;
using FreeMyMemory.Core;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Core.Updates;
using FreeMyMemory.Shell;

namespace FreeMyMemory;

/// <summary>
/// Composition root. Builds every service and exposes a single per-user settings
/// file and a single installer identity — never a per-machine one.
/// </summary>
public sealed class AppHost : IDisposable
{
    /// <summary>The variant this build was made as.</summary>
    public static AppVariant Variant { get; } = AppVariants.FromAssembly(typeof(AppHost).Assembly);

    /// <summary>
    /// Used only when an action asks for a fresh process list, and always under _actionSamplerGate.
    /// The demo constructor never assigns it.
    /// </summary>
    readonly ProcessSampler _actionSampler;
    readonly HttpClient _http;
    readonly object _actionSamplerGate = new();
    /// <summary>
    /// Null on the demo host, so TrySaveSettings keeps the settings in memory only.
    /// </summary>
    readonly SettingsStore? _settingsStore;
    /// <summary>
    /// Set only by the demo constructor. When present, ReadUsedBytesAsync and Dispose go to it.
    /// </summary>
    readonly DemoComposition? _demo;
    /// <summary>
    /// Backs Protection, and is kept as an int so Volatile.Read and Volatile.Write can act on it.
    /// </summary>
    int _protection;
    /// <summary>
    /// Null on the demo host, so SaveUsual returns at once and ForgetUsual falls back to
    /// ClearUsual.
    /// </summary>
    readonly UsualMemoryStore? _usualStore;
    /// <summary>
    /// Time of the last save attempt. While it is null, the first snapshot always saves.
    /// </summary>
    DateTime? _usualSavedUtc;
    /// <summary>
    /// Set by the first failed save, so later failures go unlogged.
    /// </summary>
    bool _usualSaveLogged;

    /// <summary>How often, at most, the learned usual memory is saved.</summary>
    public static readonly TimeSpan UsualSaveEvery = TimeSpan.FromMinutes(10);

    AppHost(CliOptions options)
    {
        // Runs before anything real is built, and pairs with the guard check in the demo
        // constructor.
        DemoGuard.ThrowIfOn("compose the real app");
        Options = options;
        IsAdmin = Elevation.IsAdmin;
        IsSafeMode = SafeModeService.IsInSafeMode;
        OwnSid = Elevation.CurrentUserSid();
        (ForUserSid, Startup, string actionsUserPath) = PerUserSources(ResolveForUserSid(options, IsAdmin, OwnSid));
        // The resolved path of this store later decides the folder that holds the usual-memory
        // file.
        _settingsStore = new SettingsStore(ExeDirectory(), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        Settings = _settingsStore.Load();
        // The level starts from the loaded settings. Setting Protection afterwards doesn't change
        // Settings.
        _protection = (int)Settings.Protection;
        Catalog = Catalog.LoadEmbedded();
        Rater = new Rater(Catalog);
        Signatures = new SignatureChecker();
        var services = new ServiceRepository();
        Services = services;
        ServiceCache = new ServiceListCache(services.List, TimeSpan.FromSeconds(5));
        // ItemRater reads ServiceCache.Current through a lambda, so each rating sees the list the
        // cache holds at that moment.
        ItemRater = new ItemRater(Rater, Signatures, WindowEnumerator.VisibleWindowCounts, () => ServiceCache.Current);
        // The key is the shown account's SID, then this account's SID, then an empty string when
        // neither is known.
        Store = new TurnedOffStore(TurnedOffStore.DefaultMachineFile, actionsUserPath,
                                   ForUserSid ?? OwnSid ?? "");
        RestorePoints = new RestorePointService();
        _actionSampler = new ProcessSampler(Catalog);
        // The actions get Protection as a lambda, so every action reads the current level.
        // SampleForActions supplies their samples.
        Actions = new ActionService(Services, Startup, Store, RestorePoints, ItemRater, Catalog,
                                     () => Protection, new ProcessControl(), SampleForActions);
        Metrics = new MetricsSampler(TimeSpan.FromMilliseconds(Settings.RefreshMs), Catalog);
        CommandLineOf = Metrics.CommandLines.Read;
        _http = new HttpClient();
        Updates = new UpdateChecker(_http, Variant);
        var foreground = new ForegroundTracker();
        Foreground = foreground;
        InUse = new InUseMonitor(foreground.LastForegroundUtc);
        // Two command-line readers are passed: the metrics sampler's own Read, which CommandLineOf
        // also uses, and ProcessCommandLineReader.ReadFresh.
        HiddenCopies = new HiddenCopyMonitor(
            commandLine: Metrics.CommandLines.Read,
            freshCommandLine: ProcessCommandLineReader.ReadFresh,
            folders: BrowserFolders.Live(),
            name: p => DisplayNames.Default.For(Catalog.FindProcess(p.ExeName), p.Path, p.ExeName),
            readTcp: TcpTable.Read,
            watching: WatchHiddenCopies,
            processorCount: Environment.ProcessorCount);
        Growth = new GrowthWatch(WatchGrowth);
        // Handlers run in the order they subscribe: growth first, then in-use, then the
        // usual-memory handler.
        Metrics.SnapshotReady += Growth.Observe;
        Metrics.SnapshotReady += FeedInUse;
        // Puts the usual-memory file next to the resolved settings file.
        _usualStore = new UsualMemoryStore(Path.Combine(Path.GetDirectoryName(_settingsStore.ResolvePath())!,
                                                       "FreeMyMemory.baseline.json"));
        // A file that can't be read is reported through loadNote, not thrown. The app then starts
        // from what Load returned.
        Usual = _usualStore.Load(out string? loadNote);
        if (loadNote is not null)
            AppLog.Warn("The usual-memory file couldn't be read; starting fresh (" + loadNote + ")");
        // When usual-memory alerts are off, anything learned earlier is dropped at startup.
        if (!Settings.AlertUsualEnabled) _usualStore.Forget(Usual);
        // The enabled check reads Settings through a lambda, so a later TrySaveSettings switches
        // it on or off without rebuilding.
        var usualWatch = new UsualWatch(Usual,
                                        watching: WatchGrowth,
                                        enabled: () => Settings.AlertUsualEnabled);
        Metrics.SnapshotReady += s =>
        {
            usualWatch.Observe(s);
            // Throttled by the snapshot's own timestamp, not by the wall clock.
            UsualSaveTurn(s.TakenUtc);
        };
        // Environment.ProcessPath can be null or empty. In that case the executable name inside
        // the base directory is used.
        StartWithWindows = new Core.SystemInfo.StartWithWindows(
            Environment.ProcessPath is { Length: > 0 } path
                ? path
                : Path.Combine(AppContext.BaseDirectory, "FreeMyMemory.exe"));
        SafeModeRunner = SafeModeService.DefaultCommandRunner;
    }

    /// <summary>
    /// origin is the demo's clock start. It is shared by DemoComposition and DisplayZone.
    /// </summary>
    AppHost(CliOptions options, DateTime origin)
    {
        if (!DemoGuard.IsOn) throw new InvalidOperationException("The demo composition runs only in demo mode.");
        IsDemo = true;
        // Maps the requested demo page onto an ordinary page, so the rest of the app handles it as
        // usual.
        Options = options with { Page = CommandLine.PageOfDemoPage(options.DemoPage) };
        IsAdmin = true;
        IsSafeMode = false;
        OwnSid = "S-1-5-21-1000000001-1000000002-1000000003-1001";
        // Any theme other than "light" gives Dark.
        Settings = new AppSettings(theme: options.DemoTheme == "light" ? ThemeMode.Light : ThemeMode.Dark,
                                   refreshMs: 1000, alertMemoryPercent: 90,
                                   hotkey: "Ctrl+Shift+M");
        _protection = (int)Settings.Protection;
        Catalog = Catalog.LoadEmbedded();
        _demo = new DemoComposition(origin, Catalog, () => Protection,
                                    TimeSpan.FromMilliseconds(Settings.RefreshMs));
        DisplayZone = DemoData.DisplayZone(origin);
        Rater = _demo.Rater;
        Signatures = _demo.Signatures;
        Services = _demo.Services;
        ServiceCache = _demo.ServiceCache;
        ItemRater = _demo.ItemRater;
        Startup = _demo.Startup;
        Store = _demo.Store;
        RestorePoints = _demo.RestorePoints;
        Actions = _demo.Actions;
        Metrics = _demo.Metrics;
        CommandLineOf = DemoData.CommandLine;
        Updates = null;
        Foreground = _demo.Foreground;
        InUse = _demo.InUse;
        HiddenCopies = _demo.HiddenCopies;
        Growth = _demo.Growth;
        // Starts empty. With no store on the demo host it is never saved.
        Usual = new UsualMemory();
        StartWithWindows = _demo.StartWithWindows;
        SafeModeRunner = _demo.SafeModeRunner;
    }

    /// <summary>
    /// The demo clock starts at the current UTC time.
    /// </summary>
    public static AppHost CreateDemo(CliOptions options) => new(options, DateTime.UtcNow);

    /// <summary>True when this host was composed for the demo run rather than from the real services.</summary>
    public bool IsDemo { get; }
    /// <summary>The time zone the demo's clock is shown in.</summary>
    public TimeZoneInfo DisplayZone { get; }
    public Func<ProcessIdentity, string?> CommandLineOf { get; }
    public IStartWithWindows StartWithWindows { get; }
    public Func<SafeModeCommand, Task<(int Code, string Output)>> SafeModeRunner { get; }
    public GrowthWatch Growth { get; }

    /// <summary>Whether anything needs growth readings right now.</summary>
    bool WatchGrowth() => InUse.Watching || AlertRules.AreOn(Settings);

    void FeedInUse(MetricsSnapshot s) => InUse.ObserveFromTray(s, ItemRater.Rate, AlertRules.AreOn(Settings));

    /// <summary>What this computer usually holds.</summary>
    public UsualMemory Usual { get; }

    /// <summary>
    /// Example: after a save at minute 0, a snapshot at minute 5 is skipped and one at minute 10
    /// saves. If the clock goes back, so that nowUtc is earlier than last, it saves at once and the
    /// interval restarts.
    /// </summary>
    void UsualSaveTurn(DateTime nowUtc)
    {
        if (_usualSavedUtc is { } last && nowUtc >= last && nowUtc - last < UsualSaveEvery) return;
        // Recorded before saving, so a failed save also waits the full interval before the next
        // try.
        _usualSavedUtc = nowUtc;
        SaveUsual();
    }

    void SaveUsual()
    {
        if (_usualStore is null) return;
        if (!Settings.AlertUsualEnabled) Usual.Clear();   // declined → forget what was learned
        // Only IO and access errors are caught here. Any other exception reaches the snapshot
        // handler or Dispose.
        try { _usualStore.SaveIfChanged(Usual); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Log only the first failure.
            if (_usualSaveLogged) return;
            // The flag is never reset, so failures after a later success stay silent too.
            _usualSaveLogged = true;
            AppLog.Error("Saving the usual-memory file failed; trying again later", ex);
        }
    }

    /// <summary>Forgets what was learned and deletes the file.</summary>
    public bool ForgetUsual() => _usualStore?.Forget(Usual) ?? ClearUsual();
    bool ClearUsual() { Usual.Clear(); return true; }
    public HiddenCopyMonitor HiddenCopies { get; }

    /// <summary>Whether anything needs hidden-copy readings right now.</summary>
    bool WatchHiddenCopies() => InUse.Watching || AlertRules.AreOn(Settings);

    /// <summary>Closes one same-program hidden copy, refusing automatically if it changed since the list showed it.</summary>
    public Task<HiddenCopyStopResult> CloseHiddenCopyAsync(AppGroup g) =>
        Actions.StopHiddenCopyAsync(g, (root, fresh) => HiddenCopies.Recheck(root, fresh, DateTime.UtcNow));

    public static AppHost Create(CliOptions options)
    {
        var host = new AppHost(options);
        // The warm-up task isn't awaited, so the host is returned while the cache fills.
        host.ServiceCache.WarmUpAsync();
        return host;
    }

    public CliOptions Options { get; }
    public bool IsAdmin { get; }
    public bool IsSafeMode { get; }
    public string OwnSid { get; }
    /// <summary>The account the list belongs to. Null when it's this one. Only an elevated launch can set it.</summary>
    public string? ForUserSid { get; }
    /// <summary>True when <see cref="ForUserSid"/> names somebody else.</summary>
    public bool ShowsOtherUser => ForUserSid is not null;
    /// <summary>Set once this copy is the single running instance.</summary>
    public bool OwnsSingleInstance { get; set; }

    /// <summary>
    /// Replaced as a whole by TrySaveSettings. The lambdas handed out at construction always read
    /// the current value.
    /// </summary>
    public AppSettings Settings { get; private set; }
    public Catalog Catalog { get; }
    public Rater Rater { get; }
    public ISignatureChecker Signatures { get; }
    public IServiceRepository Services { get; }
    public ServiceListCache ServiceCache { get; }
    public ItemRater ItemRater { get; }
    public IStartupRepository Startup { get; }
    public TurnedOffStore Store { get; }
    public IRestorePointService RestorePoints { get; }
    public ActionService Actions { get; }
    public MetricsSampler Metrics { get; }
    public UpdateChecker Updates { get; }
    public IForegroundSource Foreground { get; }
    public InUseMonitor InUse { get; }

    /// <summary>In use now, read off the UI thread.</summary>
    public Task<long> ReadUsedBytesAsync() => _demo?.ReadUsedBytesAsync()
        ?? Task.Run<long>(() => { using var m = new SystemMetricsReader(); return m.Read().UsedBytes; });

    /// <summary>The actions read the current level on every use, so a change applies at once.</summary>
    public ProtectionLevel Protection
    {
        // Volatile.Read makes a level set on one thread visible to actions running on another.
        get => (ProtectionLevel)Volatile.Read(ref _protection);
        // Undefined values are stored as Novice, as Clamped does. For example, (ProtectionLevel)99
        // becomes Novice.
        set => Volatile.Write(ref _protection, Enum.IsDefined(value) ? (int)value : (int)ProtectionLevel.Novice);
    }

    public bool TrySaveSettings(AppSettings next, out string? error)
    {
        ArgumentNullException.ThrowIfNull(next);
        // The clamped settings take effect before the write. If saving fails, the app runs on the
        // new values while the file still holds the old ones.
        Settings = next.Clamped();
        // On the demo host nothing is written, and the call still reports success.
        if (_settingsStore is null) { error = null; return true; }
        try { _settingsStore.Save(Settings); error = null; return true; }
        catch (Exception ex) { AppLog.Error("Saving settings failed", ex); error = ex.Message; return false; }
    }

    IReadOnlyList<ProcessSample> SampleForActions()
    {
        // One sampler is shared, so samples are taken one at a time.
        lock (_actionSamplerGate) return _actionSampler?.Sample() ?? [];
    }

    /// <summary>Whether to administer another account's list instead of one's own.</summary>
    static string? ResolveForUserSid(CliOptions options, bool isAdmin, string? ownSid)
    {
        // A launch that isn't elevated always shows this account.
        if (!isAdmin) return null;
        // An explicit ForSid option wins. Otherwise, when Elevation reports an over-the-shoulder
        // elevation, the shell user's SID is asked for.
        string? requested = options.ForSid
            ?? (Elevation.IsOverTheShoulder ? Elevation.ShellUserSid() : null);
        // Compared case-insensitively. Asking for one's own SID gives null, so the list counts as
        // this account's.
        return requested is not null && !string.Equals(requested, ownSid, StringComparison.OrdinalIgnoreCase)
            ? requested : null;
    }

    /// <summary>The startup repository and turned-off file for <paramref name="forSid"/>, or our own when it's null or can't be opened.</summary>
    static (string? ForUserSid, IStartupRepository Repo, string ActionsUserPath) PerUserSources(string? forSid)
    {
        if (forSid is not null)
        {
            StartupRepository? repo = null;
            try
            {
                // A missing profile folder is turned into an exception so it takes the same
                // fallback path as any other failure.
                string profile = UserProfiles.LocalAppDataFor(forSid)
                    ?? throw new DirectoryNotFoundException("No profile folder is registered for that account.");
                repo = new StartupRepository(forSid);
                return (forSid, repo, Path.Combine(profile, "FreeMyMemory", "turned-off.json"));
            }
            catch (Exception ex)
            {
                // Disposes the repository if it was built before the failure, then falls through
                // to this account's sources.
                repo?.Dispose();
                AppLog.Error($"Per-user items for {forSid} can't be read; showing this account's instead", ex);
            }
        }
        // The fallback: no other account, this account's startup items and the default turned-off
        // file.
        return (null, new StartupRepository(null), TurnedOffStore.DefaultUserFile);
    }

    static string ExeDirectory()
    {
        var folder = Path.GetDirectoryName(Environment.ProcessPath);
        // When ProcessPath is null, GetDirectoryName gives null and the base directory is used
        // instead.
        return string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder;
    }

    public void Dispose()
    {
        // Metrics goes first, so the final SaveUsual writes what was learned up to the end. That
        // save ignores the ten-minute throttle.
        Metrics.Dispose();
        SaveUsual();
        (Foreground as IDisposable)?.Dispose();
        (Startup as IDisposable)?.Dispose();
        // The null check matters because the demo host never creates an HttpClient.
        _http?.Dispose();
        _demo?.Dispose();
    }
}
