/*
 * Acts as the root view model for the main window: it builds the navigation list, keeps one view
 * model per page key and swaps CurrentPageContent as the user moves between pages, telling each
 * page when it is shown or hidden. It also passes shared state from AppHost to the bindings
 * (protection level, admin status, Safe Mode, updates and settings) and raises the change
 * notifications that the derived properties depend on. Pages call back through members such as
 * SaveSettings, ConfirmAsync and CreateRow, and they receive each metrics snapshot through the
 * SnapshotArrived event that OnSnapshot raises. The constructor registers every page before its
 * first Navigate, because Navigate falls back to a placeholder for any key that has no registered
 * view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Core.Updates;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;
using System.Windows.Threading;

namespace FreeMyMemory.ViewModels;

public sealed class MainViewModel : ObservableObject, IRowHost
{
    private readonly AppHost _host;
    /// <summary>
    /// Maps page keys to their view models. RegisterPage fills it, and registering the same key
    /// again replaces the earlier view model.
    /// </summary>
    private readonly Dictionary<string, object> _pages = [];
    private readonly IShell _shell;
    /// <summary>
    /// Starts as "home", so CurrentPage already has a value before the constructor's first Navigate
    /// runs.
    /// </summary>
    private string _currentPage = "home";
    private readonly Dispatcher _dispatcher;
    private object _currentPageContent;
    private bool _adminOffered;
    private bool _isProtectionMenuOpen;
    /// <summary>
    /// True while an elevated relaunch is being awaited. The CanExecute of RestartAsAdminCommand
    /// reads this field.
    /// </summary>
    private bool _relaunching;
    private UpdateInfo _update;
    private string _message;
    private MetricsSnapshot _latest;
    private bool _windowShown;
    /// <summary>
    /// The page and tab from the latest OfferAdmin call. A null page means the relaunch returns to
    /// whatever page is current.
    /// </summary>
    private string _adminRelaunchPage;
    private string _adminRelaunchTab;
    private bool _showSafeModeMissed;
    /// <summary>
    /// Cleared by the Update setter whenever a different version arrives, so dismissing one update
    /// does not hide the next one.
    /// </summary>
    private bool _bannerDismissed;
    private string _hotkeyProblem;

    /// <summary>
    /// Builds one option per ProtectionLevel value, in the order Enum.GetValues returns them. The
    /// list is built once per instance.
    /// </summary>
    public IReadOnlyList<ProtectionOption> ProtectionOptions { get; } =
        [.. Enum.GetValues<ProtectionLevel>().Select(l => new ProtectionOption(l, Text.Level(l), Text.LevelHint(l)))];

    public MainViewModel(AppHost host, IShell shell, Dispatcher dispatcher)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        // The order the nav lists them in. "Home" is just another page, and starts the app.
        NavItems = [
            new NavItemViewModel("home", Strings.Nav_Home),
            new NavItemViewModel("apps", Strings.Nav_Apps),
            new NavItemViewModel("background", Strings.Nav_Background),
            new NavItemViewModel("startup", Strings.Nav_Startup),
            new NavItemViewModel("turnedoff", Strings.Nav_TurnedOff),
            new NavItemViewModel("performance", Strings.Nav_Performance),
        ];
        // Settings sits outside NavItems, but AllNav appends it, so selection and title lookup
        // still cover it.
        SettingsNav = new("settings", Strings.Nav_Settings);

        NavigateCommand = new RelayCommand<string>(Navigate);
        // Goes through the Protection setter, which ignores undefined values and closes the menu.
        SetProtectionCommand = new RelayCommand<ProtectionLevel>(l => Protection = l);
        // Returns false while a relaunch is pending, so a second click cannot start a second
        // elevation prompt.
        RestartAsAdminCommand = new AsyncRelayCommand(RestartAsAdminAsync, () => !_relaunching);
        DismissAdminCommand = new RelayCommand(() => AdminOffered = false);
        WhatsNewCommand = new RelayCommand(() => { var u = Update; if (u is not null) _shell.Inform(u.Notes); });
        OpenSupportCommand = new RelayCommand(() => OpenWebLink("https://donate.example/support"));
        DownloadUpdateCommand = new RelayCommand(StartUpdateDownload);
        DismissUpdateCommand = new RelayCommand(() => BannerDismissed = true);
        DismissMessageCommand = new RelayCommand(() => Message = null);
        DismissSafeModeMissedCommand = new RelayCommand(() => ShowSafeModeMissed = false);
        SafeModeMissedTryAgainCommand = new RelayCommand(() =>
        {
            ShowSafeModeMissed = false;
            ShowSettingsTab(SettingsTab.SafeMode);
        });

        // The controller writes pause state into the metrics engine through this callback, and its
        // Changed event republishes IsPaused.
        Pause = new PauseController(p => _host.Metrics.Paused = p);
        Pause.Changed += (_, _) => OnPropertyChanged(nameof(IsPaused));

        Home = new(this, shell);
        Home.PropertyChanged += (_, e) =>
        {
            // Only HasData feeds this view model's derived flags, so every other Home property
            // change is ignored here.
            if (e.PropertyName != nameof(HomeViewModel.HasData)) return;
            OnPropertyChanged(nameof(ShowHomeStatus));
            OnPropertyChanged(nameof(ShowPageTitle));
        };
        RegisterPage("home", Home);
        RegisterPage("apps", new AppsViewModel(this));
        RegisterPage("background", new BackgroundViewModel(this));
        RegisterPage("startup", new StartupViewModel(this));
        RegisterPage("turnedoff", new TurnedOffViewModel(this));
        RegisterPage("performance", new PerformanceViewModel(this));
        Settings = new SettingsViewModel(this);
        RegisterPage("settings", Settings);

        RestartNormallyCommand = new AsyncRelayCommand(RestartNormallyAsync);
        // Navigate returns without doing anything for a key that is not in CommandLine.Pages.
        Navigate(host.Options.Page ?? "home");
        // A recognised Tab option moves to Settings and opens that tab, even when the Page option
        // named a different page.
        if (SettingsViewModel.TabFromName(host.Options.Tab) is { } tab) ShowSettingsTab(tab);
    }

    public SettingsViewModel Settings { get; }

    /// <summary>A jump link - the Settings page, on the right tab.</summary>
    public void ShowSettingsTab(SettingsTab tab)
    {
        // Settings becomes the current page first, and only then is its tab set.
        Navigate("settings");
        Settings.Tab = tab;
    }

    public HomeViewModel Home { get; }
    public bool IsHomePage => CurrentPage == "home";

    /// <summary>The big line on Home replaces the small page title up there - the same
    /// on the way in as on the way out, so a page never shows both.</summary>
    public bool ShowHomeStatus => IsHomePage && Home.HasData;
    /// <summary>
    /// Defined as the negation of ShowHomeStatus, so exactly one of the two is true at any time.
    /// </summary>
    public bool ShowPageTitle => !ShowHomeStatus;

    public PauseController Pause { get; }
    public bool IsPaused => Pause.IsPaused;

    public void OnWindowShownChanged(bool shown)
    {
        // Stores the visibility before UpdateInUseWatching reads it.
        _windowShown = shown;
        Pause.WindowShown(shown);
        // The Ready popup belongs to the Home screen; never leave it hanging around
        // behind another page or after the window is hidden - letting it free the
        // memory anyway would feel like magic.
        if (!shown)
            Home.CancelPendingFreeItNow();
        // In-use watching follows window visibility only and does not depend on which page is
        // showing.
        UpdateInUseWatching();
    }

    /// <summary>Whether Home is the page showing in a visible window.</summary>
    public bool IsHomeOnScreen => IsHomePage && _windowShown;

    private void UpdateInUseWatching()
    {
        _host.InUse.Watching = _windowShown;
    }

    public AppHost Host => _host;
    public ItemRater ItemRater => _host.ItemRater;
    public ActionService Actions => _host.Actions;
    public string StoreSid => _host.Store.CurrentUserSid;

    public ObservableCollection<NavItemViewModel> NavItems { get; }
    public NavItemViewModel SettingsNav { get; }

    public string CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// Searches NavItems plus SettingsNav, and returns an empty string when no nav item has the
    /// current key.
    /// </summary>
    public string CurrentPageTitle => AllNav().FirstOrDefault(n => n.Key == CurrentPage)?.Title ?? "";

    public object CurrentPageContent
    {
        get => _currentPageContent;
        private set => SetProperty(ref _currentPageContent, value);
    }

    public IRelayCommand<string> NavigateCommand { get; }

    public void RegisterPage(string page, object viewModel) => _pages[page] = viewModel;

    public void Navigate(string page)
    {
        // Accepts only keys listed in CommandLine.Pages. A null or unknown key returns before any
        // state changes.
        var key = page is null ? null : CommandLine.Pages.FirstOrDefault(p => p == page);
        if (key is null) return;

        var previous = CurrentPageContent;
        CurrentPage = key;
        foreach (var n in AllNav()) n.IsSelected = n.Key == key;
        // Uses the registered view model. A valid key with no registration gets a new placeholder
        // titled from its nav item.
        var next = _pages.TryGetValue(key, out var registered) ? registered : new PlaceholderPageViewModel(CurrentPageTitle);

        // Tells the pause controller whether the Apps page is the one now showing.
        Pause.PageShown(key == "apps");
        // OnHidden is skipped when the same page is selected again, but OnShown below still runs.
        if (!ReferenceEquals(previous, next)) (previous as IPage)?.OnHidden();
        CurrentPageContent = next;
        (next as IPage)?.OnShown();
        // Leaving Home cancels a pending free-it-now, the same as hiding the window does.
        if (key != "home") Home.CancelPendingFreeItNow();

        // These derived values are raised by hand because the CurrentPage setter notifies only
        // CurrentPage itself.
        OnPropertyChanged(nameof(CurrentPageTitle));
        OnPropertyChanged(nameof(IsHomePage));
        OnPropertyChanged(nameof(ShowHomeStatus));
        OnPropertyChanged(nameof(ShowPageTitle));
    }

    private IEnumerable<NavItemViewModel> AllNav() { foreach (var n in NavItems) yield return n; yield return SettingsNav; }

    public event EventHandler ProtectionChanged;

    public ProtectionLevel Protection
    {
        get => _host.Protection;
        set
        {
            // An undefined value is dropped before anything else happens, including closing the
            // menu.
            if (!Enum.IsDefined(value)) return;
            // The menu closes even when the level already in effect is picked again.
            IsProtectionMenuOpen = false;
            if (_host.Protection == value) return;
            _host.Protection = value;
            OnPropertyChanged(nameof(Protection));
            OnPropertyChanged(nameof(ProtectionText));
            OnPropertyChanged(nameof(ProtectionAutomationName));
            OnPropertyChanged(nameof(ProtectionTone));
            // Raised only on a real change, after the host already holds the new level.
            ProtectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string ProtectionText => Text.F(Strings.Protection_Label, Text.Level(Protection));
    public string ProtectionAutomationName => Text.F(Strings.Protection_AutomationName, Text.Level(Protection));

    /// <summary>
    /// Novice maps to the Smooth tone, Basic to Standard, and every other level to Light.
    /// </summary>
    public BadgeTone ProtectionTone => Protection switch
    {
        ProtectionLevel.Novice => BadgeTone.Smooth,
        ProtectionLevel.Basic => BadgeTone.Standard,
        _ => BadgeTone.Light
    };
    public bool IsProtectionMenuOpen { get => _isProtectionMenuOpen; set => SetProperty(ref _isProtectionMenuOpen, value); }
    public IRelayCommand<ProtectionLevel> SetProtectionCommand { get; }

    // MARK: - Admin (the optional upgrade)

    public bool IsAdmin => _host.IsAdmin;

    /// <summary>There's no one to make an admin in a demo (and nowhere to take it).</summary>
    public bool ShowAdminChip => IsAdmin && !IsDemo;

    /// <summary>Signed out of Windows but looking at another person's desktop - everything that
    /// just opens or jumps off this runs under their account, not this one.</summary>
    public bool ShowOverTheShoulderBanner => _host.ShowsOtherUser;
    public bool IsDemo => _host.IsDemo;
    public string OverTheShoulderText => Strings.Banner_OverTheShoulder;

    /// <summary>
    /// Combines the running version, the admin chip and any offered update version. The Update
    /// setter re-raises it.
    /// </summary>
    public string WindowTitle => Core.Updates.UpdateText.WindowTitle(BuildInfo.Version, ShowAdminChip, Update?.Version, Text.Get);

    public string SidebarVersionText => Core.Updates.UpdateText.SidebarVersion(BuildInfo.Version, Text.Get);

    public bool AdminOffered
    {
        get => _adminOffered;
        // ShowAdminBanner is raised only when the value actually changes.
        private set { if (SetProperty(ref _adminOffered, value)) OnPropertyChanged(nameof(ShowAdminBanner)); }
    }

    /// <summary>
    /// Never true once the process is admin, however many offers arrive.
    /// </summary>
    public bool ShowAdminBanner => !IsAdmin && AdminOffered;

    public IAsyncRelayCommand RestartAsAdminCommand { get; }
    public IRelayCommand DismissAdminCommand { get; }

    /// <remarks>The page you were on is remembered so the elevated copy opens just where you left
    /// off; Settings takes the tab too, so "Turn On in Settings" lands on the right panel.</remarks>
    public void OfferAdmin() => OfferAdmin(null, null);
    /// <summary>
    /// Each call overwrites the remembered page and tab, so the latest request wins. The
    /// parameterless overload clears both, which sends the relaunch back to the current page.
    /// </summary>
    public void OfferAdmin(string page, string tab = null)
    {
        _adminRelaunchPage = page;
        _adminRelaunchTab = tab;
        // Read before AdminOffered is set, so the flash fires only when the banner was already
        // visible. It does not fire when the banner first appears, or when running as admin.
        var wasShowing = ShowAdminBanner;
        AdminOffered = true;
        // A restart link stays put once it's up - so saying yes the first time, then finding the
        // relaunch was stopped, needs something to catch the eye going back down.
        if (wasShowing) AdminBannerFlash?.Invoke(this, EventArgs.Empty);
    }

    /// <remarks>Raised when the banner is already up and a request for it comes in - Settings'
    /// "Restart to use Power Boost" scrolls the UI up, so it needs to catch the eye too.</remarks>
    public event EventHandler AdminBannerFlash;

    private async Task RestartAsAdminAsync()
    {
        // The UAC prompt is ours now, so the banner has to say we're busy - or the user clicks again.
        _relaunching = true;
        RestartAsAdminCommand.NotifyCanExecuteChanged();
        // The tab is passed only with a remembered page. For example, OfferAdmin("settings",
        // "safemode") relaunches to Settings on the Safe Mode tab, while OfferAdmin() relaunches
        // to CurrentPage with no tab.
        try { await _shell.RelaunchElevatedAsync(_adminRelaunchPage ?? CurrentPage, _adminRelaunchPage is null ? null : _adminRelaunchTab); }
        finally { _relaunching = false; RestartAsAdminCommand.NotifyCanExecuteChanged(); }
    }

    // MARK: - Safe Mode

    public bool ShowSafeModeBanner => SafeModeFlow.ShowBanner(_host.IsSafeMode);
    public IAsyncRelayCommand RestartNormallyCommand { get; }

    /// <summary>Reads the state fresh each time, so the banner follows the flow.</summary>
    public SafeModeFlow CreateSafeModeFlow() => new(
        _host.IsAdmin, _host.IsSafeMode, ConfirmAsync, key => Text.Get(key) ?? key, _host.SafeModeRunner,
        IsDemo ? null : SafeModeReadiness.CheckThisPc, IsDemo ? null : new SettingsSafeModeMemory(_host, _dispatcher));

    /// <summary>
    /// Keeps Safe Mode notes in AppSettings. Each setter builds a copy of the settings record with
    /// one field changed and saves it on the dispatcher thread. It is used only outside demo runs.
    /// </summary>
    private sealed class SettingsSafeModeMemory(AppHost host, Dispatcher dispatcher) : ISafeModeMemory
    {
        public SafeModeAttempt Pending
        {
            get => host.Settings.PendingSafeMode;
            set => Save(s => s with { PendingSafeMode = value });
        }

        public DateTime? UpdatesWaitingSeenBootUtc
        {
            get => host.Settings.UpdatesWaitingSeenBootUtc;
            set => Save(s => s with { UpdatesWaitingSeenBootUtc = value });
        }

        private void Save(Func<AppSettings, AppSettings> change)
        {
            // Applies the change to host.Settings as it stands when saveNow runs. A failed save is
            // only logged; the setter does not report it to its caller.
            void saveNow()
            {
                if (!host.TrySaveSettings(change(host.Settings), out _))
                    AppLog.Warn("A Safe Mode note couldn't be saved to the settings file");
            }

            // Off the UI thread, Invoke blocks the caller until the save has finished.
            if (dispatcher.CheckAccess())
                saveNow();
            else
                dispatcher.Invoke(saveNow);
        }
    }

    public bool ShowSafeModeMissed
    {
        get => _showSafeModeMissed;
        private set => SetProperty(ref _showSafeModeMissed, value);
    }

    public IRelayCommand DismissSafeModeMissedCommand { get; }
    public IRelayCommand SafeModeMissedTryAgainCommand { get; }

    /// <summary>
    /// Demo runs never show the notice.
    /// </summary>
    public void ShowSafeModeMissedNotice() => ShowSafeModeMissed = !IsDemo;

    /// <summary>Both restart buttons land on the same prompts, whichever way round they went wrong.</summary>
    public void ShowSafeModeOutcome(SafeModeOutcome outcome, string failedMessage)
    {
        // Outcomes not listed here show nothing.
        switch (outcome)
        {
            // Offers an admin relaunch that lands on the Safe Mode tab of Settings.
            case SafeModeOutcome.NeedsAdmin: OfferAdmin("settings", "safemode"); break;
            case SafeModeOutcome.Failed: ShowMessage(failedMessage); break;
            case SafeModeOutcome.UpdatesWaiting: ShowMessage(Strings.SafeMode_UpdatesWaiting); break;
            case SafeModeOutcome.InCloudFolder: ShowMessage(Text.F(Strings.SafeMode_InCloudFolder, ExeName.Running)); break;
            case SafeModeOutcome.OnNetworkShare: ShowMessage(Text.F(Strings.SafeMode_OnNetworkShare, ExeName.Running)); break;
        }
    }

    private async Task RestartNormallyAsync()
    {
        // Any exception from the flow is logged and shown as the leave-failed message, so the
        // command itself never faults.
        try { ShowSafeModeOutcome(await CreateSafeModeFlow().LeaveAsync(), Strings.SafeMode_Leave_Failed); }
        catch (Exception ex) { AppLog.Error("Restart normally failed", ex); ShowMessage(Strings.SafeMode_Leave_Failed); }
    }

    // MARK: - Update

    public UpdateInfo Update
    {
        get => _update;
        private set
        {
            // Computed before SetProperty overwrites _update. A dismissed banner reappears only
            // for a different version; setting null or the same version keeps the dismissal.
            var isNewer = value is not null && value.Version != _update?.Version;
            // When SetProperty reports no change, none of the dependent properties are raised.
            if (!SetProperty(ref _update, value)) return;
            if (isNewer) BannerDismissed = false;
            OnPropertyChanged(nameof(ShowUpdateBanner));
            OnPropertyChanged(nameof(UpdateText));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(ShowSidebarUpdate));
            OnPropertyChanged(nameof(SidebarUpdateText));
            OnPropertyChanged(nameof(UpdateRuntimeText));
            OnPropertyChanged(nameof(ShowUpdateRuntime));
        }
    }

    private bool BannerDismissed
    {
        get => _bannerDismissed;
        set { if (SetProperty(ref _bannerDismissed, value)) OnPropertyChanged(nameof(ShowUpdateBanner)); }
    }

    public bool ShowUpdateBanner => Update is not null && !BannerDismissed;

    public string UpdateText => Update is { } u ? Core.Updates.UpdateText.Available(BuildInfo.Version, u.Version, Text.Get) : null;

    /// <summary>A note to anyone about to take an update that needs a runtime they don't have.</summary>
    public string UpdateRuntimeText => RuntimeLine(Update);

    /// <summary>
    /// Returns null when there is no update. Otherwise the note comes from the variant, the update
    /// notes and the running runtime's major version.
    /// </summary>
    internal static string RuntimeLine(UpdateInfo update)
        => update is null ? null : Core.Updates.UpdateText.NeedsRuntime(AppHost.Variant, update.Notes, Environment.Version.Major, Text.Get);

    public bool ShowUpdateRuntime => ShowUpdateBanner && UpdateRuntimeText is not null;

    public bool ShowSidebarUpdate => Update is not null;
    public string SidebarUpdateText => Update is { } u ? Core.Updates.UpdateText.SidebarUpdate(u.Version, Text.Get) : null;

    /// <summary>A demo run of an available update - the version the downloads actually carry,
    /// so "Get it" reads like a real release. No network, and no setting is consulted because
    /// nothing is checked.</summary>
    public void ShowDemoUpdate(string version)
    {
        // Outside a demo this does nothing.
        if (!IsDemo) return;
        // The notes name the runtime one major version above the running one; for example, running
        // on 10 names 11.
        var notes = "This version needs the " + ReleaseTag.RuntimeName(Environment.Version.Major + 1) + ".";
        Update = new UpdateInfo(version, ReleaseTag.DownloadFileUrl(version, AppHost.Variant), notes);
    }

    public IRelayCommand WhatsNewCommand { get; }
    public IRelayCommand OpenSupportCommand { get; }
    public IRelayCommand DownloadUpdateCommand { get; }
    public IRelayCommand DismissUpdateCommand { get; }

    public async Task<UpdateInfo> CheckForUpdateAsync(CancellationToken ct)
    {
        // When automatic checks are off, this returns null without checking and without recording
        // a check time.
        if (!_host.Settings.UpdateCheck) return null;
        return (await CheckForUpdateNowAsync(ct)).Found;
    }

    /// <summary>A manual check - bypasses the "Check automatically" setting and records the check.</summary>
    public async Task<UpdateCheckResult> CheckForUpdateNowAsync(CancellationToken ct)
    {
        var updates = _host.Updates;
        // With no update service, this reports up to date and saves nothing.
        if (updates is null) return UpdateCheckResult.UpToDate;

        var result = await updates.CheckResultAsync(BuildInfo.Version, "milevel/FreeMyMemory-Releases", ct);
        // Update is replaced only when something is found, so a check that finds nothing leaves an
        // earlier offer in place.
        if (result.Found is { } found) Update = found;

        // The check time is saved whether or not an update was found. A failed save shows a
        // message, but the result is still returned.
        if (!_host.TrySaveSettings(_host.Settings with { LastUpdateCheckUtc = DateTime.UtcNow }, out var error))
            ShowMessage(Text.F(Strings.Message_SettingsNotSaved, error));

        return result;
    }

    /// <summary>Marks the update as told about, so a relaunch or a Settings return doesn't tell about
    /// it again. Returns false when it had already been told about.</summary>
    public bool TakeUpdateNotice(UpdateInfo found)
    {
        // Returns true even when the save below fails, in which case the same version may be
        // announced again later.
        if (!UpdateSchedule.ShouldNotify(found, _host.Settings.NotifiedUpdateVersion)) return false;
        if (!_host.TrySaveSettings(_host.Settings with { NotifiedUpdateVersion = found.Version }, out var error))
            ShowMessage(Text.F(Strings.Message_SettingsNotSaved, error));
        return true;
    }

    /// <summary>
    /// Passes a null URL to the opener when no update is offered.
    /// </summary>
    private void StartUpdateDownload() => OpenWebLink(Update?.DownloadUrl);

    public void OpenWebLink(string url) => WebLinkOpener.Open(url, ShowMessage);

    public string Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(ShowMessageBanner)); }
    }

    public bool ShowMessageBanner => Message is not null;
    public IRelayCommand DismissMessageCommand { get; }

    /// <summary>
    /// A new message replaces the current one, so only one message shows at a time.
    /// </summary>
    public void ShowMessage(string message) => Message = message;

    /// <summary>Settings changes apply right away - showing a busy icon while the change is applied
    /// shifts the whole layout sideways, which reads as a crash. A failed save says so (the setting
    /// works for this run either way). Returns whether the change was saved.</summary>
    public bool SaveSettings(Func<AppSettings, AppSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The change function receives the current settings. The error text is shown only when the
        // save fails.
        var saved = _host.TrySaveSettings(change(_host.Settings), out var error);
        if (!saved) ShowMessage(Text.F(Strings.Message_SettingsNotSaved, error));
        // Raised on both success and failure. A handler's exception is logged, so the caller still
        // gets the saved result.
        try { SettingsChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { AppLog.Error("Applying changed settings failed", ex); }
        return saved;
    }

    /// <summary>Raised after every settings change, saved or not. Pages that hold their own
    /// copy of a setting listen here.</summary>
    public event EventHandler SettingsChanged;

    /// <summary>Null when Quick Free is off. Set by MainWindow when the shortcut
    /// is taken by another app.</summary>
    public string HotkeyProblem
    {
        get => _hotkeyProblem;
        set => SetProperty(ref _hotkeyProblem, value);
    }

    public Task<bool> ConfirmAsync(string message)
    {
        // Off the UI thread, the prompt is marshalled to the dispatcher. On it, the prompt runs at
        // once and the result comes back as a completed task.
        if (!_dispatcher.CheckAccess())
        {
            return _dispatcher.InvokeAsync(() => _shell.Confirm(message)).Task;
        }
        return Task.FromResult(_shell.Confirm(message));
    }

    public Task<HiddenCopyStopResult> CloseHiddenCopyAsync(AppGroup group) => _host.CloseHiddenCopyAsync(group);
    /// <summary>
    /// Asks the growth tracker about the group as of the current UTC time.
    /// </summary>
    public Growth GrowthOf(string groupKey) => _host.Growth.Growing(groupKey, DateTime.UtcNow);

    public ItemRowViewModel CreateRow(RowSubject subject) => new(subject, _host.ItemRater, this);
    public MetricsSnapshot LatestSnapshot { get => _latest; private set => SetProperty(ref _latest, value); }

    /// <summary>The single table every page reads.</summary>
    public event EventHandler<MetricsSnapshot> SnapshotArrived;

    public void OnSnapshot(MetricsSnapshot snapshot)
    {
        // Set before the event is raised, so handlers that read LatestSnapshot see the new
        // snapshot.
        LatestSnapshot = snapshot;
        // A page told to apply must not take the engine loop down with it - that would
        // stop metrics, safety checks and the in-use watch.
        try { SnapshotArrived?.Invoke(this, snapshot); }
        catch (Exception ex) { AppLog.Error("A page failed to apply a snapshot", ex); }
    }
}
