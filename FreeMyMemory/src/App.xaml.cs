/*
 * Runs the tray memory monitor's application lifetime, from parsing the command line to shutdown.
 * StartAsync handles the one-shot modes (demo, cleanup, restore-all) and single-instance handoff,
 * then builds the host, view model, main window and tray. Only the copy that holds the
 * single-instance mutex gets a hotkey and alerts. Metrics snapshots reach the view model through a
 * gate and the dispatcher, and are skipped while the window is hidden to the tray. A background
 * loop checks for updates until OnExit cancels the shared token source and disposes the services.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FreeMyMemory.Core;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Core.Updates;
using FreeMyMemory.Dialogs;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;
using FreeMyMemory.Themes;
using FreeMyMemory.Tray;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory;

public partial class App : Application, IShell
{
    /// <summary>
    /// Fixed demo window size, set before the window is first shown.
    /// </summary>
    private const double DemoWindowWidth = 1400d;
    private const double DemoWindowHeight = 900d;

    private AppHost? _host;
    private SingleInstance? _instance;
    private MainViewModel? _vm;
    private MainWindow? _window;
    private TrayController? _tray;
    private HotkeyService? _hotkey;
    private AlertService? _alerts;
    private ToastService? _toasts;
    private bool _hotkeyTrayMode;
    private string? _hotkeyText;
    private bool _exiting;

    /// <summary>
    /// At most one snapshot dispatch is queued at a time; snapshots that arrive while one is
    /// pending are dropped, not queued.
    /// </summary>
    private readonly LatestOnlyGate _snapshotGate = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Taken when App is constructed and passed to AlertService as the launch time.
    /// </summary>
    private readonly DateTime _launchUtc = DateTime.UtcNow;

    /// <summary>
    /// An async void override, so every exception from StartAsync must be caught here; any failure
    /// logs, shows the message and exits with code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // COM security is set only outside demo mode; a negative HRESULT is logged and startup
        // continues.
        if (!DemoGuard.IsOn)
        {
            var hr = NativeMethods.InitializeComSecurity();
            if (hr < 0)
                AppLog.Warn($"CoInitializeSecurity returned 0x{hr:X8}{(NativeMethods.IsTooLate(hr) ? " (already set)" : "")}");
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Unobserved task faults are logged and marked observed so they don't reach the runtime's
        // unobserved-exception handling.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        try
        {
            await StartAsync(e.Args);
        }
        catch (Exception ex)
        {
            AppLog.Error("Startup failed", ex);
            MessageBox.Show(
                Text.F(Strings.Message_StartupFailed, ex.Message),
                Strings.App_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task StartAsync(string[] args)
    {
        var options = CommandLine.Parse(args);

        // A demo guard that is already on without a demo request, or a refused demo, writes a
        // message to the parent console if one exists and exits with code 2.
        if (options.Demo || DemoGuard.IsOn)
        {
            DemoGuard.TurnOn();
            if (!options.Demo || options.DemoRefused)
            {
                using (var console = RestoreAllCommand.AttachParentConsole())
                {
                    console?.WriteLine(Strings.Demo_Refused);
                }
                Shutdown(2);
                return;
            }

            StartDemo(options);
            return;
        }

        // The cleanup and restore-all modes run once and exit with their own result code, without
        // creating any window.
        if (options.Cleanup)
        {
            Shutdown(CleanupCommand.Run());
            return;
        }

        if (options.RestoreAll)
        {
            Shutdown(await RestoreAllCommand.RunAsync(options));
            return;
        }

        var hr = NativeMethods.SetCurrentProcessExplicitAppUserModelID("FreeMyMemory.App");
        if (hr < 0)
            AppLog.Warn($"SetCurrentProcessExplicitAppUserModelID returned 0x{hr:X8}");

        // Falls back to the executable name in the base directory when the process path is
        // unknown.
        _toasts = new ToastService(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FreeMyMemory.exe"));
        if (options.ToastActivated)
            _toasts.ListenForLaunchClick();

        // A relaunched copy waits up to 5 s for the previous copy to release the mutex; a normal
        // launch doesn't wait.
        _instance = await SingleInstance.AcquireAsync(options.Relaunched ? TimeSpan.FromSeconds(5) : TimeSpan.Zero);

        // A copy without the mutex first tries to hand its work to the running copy: a toast click
        // is forwarded, or else the arguments are (a relaunched copy never forwards). Only if
        // neither works does it carry on as a second copy.
        if (!_instance.OwnsMutex)
        {
            var handled = options.ToastActivated && await ForwardToastClickAsync();
            if (handled)
            {
                Shutdown(0);
                return;
            }

            handled = !options.ToastActivated && !options.Relaunched && await SingleInstance.ForwardAsync(args);
            if (handled)
            {
                Shutdown(0);
                return;
            }

            AppLog.Warn(options.Relaunched
                ? "The previous copy didn't let go within 5 s; running anyway without hotkey and tray"
                : "The running copy can't be reached; running anyway without hotkey and tray");
        }

        _host = AppHost.Create(options);
        _host.OwnsSingleInstance = _instance.OwnsMutex;

        // The Safe Mode check starts before the window exists; if it can't even start, it counts
        // as "not missed".
        Task<bool> missed;
        try
        {
            missed = CheckSafeModeAttempt();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"The Safe Mode check couldn't start ({ex.GetType().Name})");
            missed = Task.FromResult(false);
        }

        ThemeManager.Apply(_host.Settings.Theme);
        _vm = new MainViewModel(_host, this, Dispatcher);
        _window = new MainWindow(_vm);
        MainWindow = _window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        _window.Closing += OnWindowClosing;
        // Not awaited, so the notice appears whenever the check finishes; _vm is set by then.
        _ = ShowSafeModeMissedWhenKnownAsync(missed);
        // Ending the Windows session marks exiting so OnWindowClosing lets the window close
        // instead of hiding it.
        SessionEnding += (_, _) => _exiting = true;

        _tray = new TrayController(_window, _vm, _host, ExitApp, PushLatestSnapshot);
        var trayShown = _tray.Apply(_host.Settings.TrayMode);
        // Starts hidden only when the tray option was given and the tray icon was actually shown;
        // otherwise the window is shown.
        if (options.Tray && trayShown)
        {
            _tray.HideToTray();
        }
        else
        {
            _window.EnsureContent();
            _window.Show();
        }

        // Commands from other copies and toast clicks are marshalled onto the UI thread before
        // touching the tray.
        _instance.StartListening(cmd => Dispatcher.InvokeAsync(() => OnInstanceCommand(cmd)));
        _toasts.OnClick(action => Dispatcher.InvokeAsync(() => _tray?.Show(action)));
        _toasts.ApplySettings(_host.Settings);

        if (_host.OwnsSingleInstance)
        {
            _hotkey = new HotkeyService();
            _hotkey.Pressed += (_, _) => _tray?.Toggle();
            ApplyHotkey();

            var hidden = _host.HiddenCopies;
            var growth = _host.Growth;
            // The alert service gets callbacks instead of services: hidden-copy totals for a
            // snapshot, and whether a key is growing as of the current time.
            _alerts = new AlertService(
                _host.Metrics,
                Dispatcher,
                _host.Settings,
                _launchUtc,
                _host.Catalog,
                ShowAlert,
                s => HiddenCopies.Totals(hidden.Evaluate(s)),
                key => growth.Growing(key, DateTime.UtcNow) is not null,
                _host.Usual.Normal);
        }

        _vm.SettingsChanged += (_, _) => OnSettingsChanged();
        // Subscribed before Start so the first snapshot isn't missed.
        _host.Metrics.SnapshotReady += OnSnapshotReady;
        _host.Metrics.Start();

        // Runs on the thread pool; the returned count is discarded.
        _ = Task.Run<int>(SafeModeService.CleanupStaleEntries);
        _ = RunUpdateChecksAsync(_cts.Token);
    }

    /// <summary>
    /// Returns whether a requested Safe Mode restart was missed. With no pending request the answer
    /// is false. Already in Safe Mode, the request is settled as arrived at once. Otherwise the
    /// check runs on the thread pool, and the continuation returns on the UI context to settle the
    /// request; a faulted check counts as Unknown.
    /// </summary>
    private Task<bool> CheckSafeModeAttempt()
    {
        var pending = _host!.Settings.PendingSafeMode;
        if (pending is null)
            return Task.FromResult(false);

        if (_host.IsSafeMode)
        {
            SettleSafeModeAttempt(SafeModeNotice.Arrived);
            return Task.FromResult(false);
        }

        var bootNow = SafeModeAttempts.CurrentBootUtc();
        return Task.Run(() => SafeModeAttempts.Check(pending, false, bootNow, DateTime.UtcNow, SafeModeAttempts.BootsSinceFromEventLog))
            .ContinueWith(t =>
            {
                var notice = t.IsCompletedSuccessfully ? t.Result : SafeModeNotice.Unknown;
                SettleSafeModeAttempt(notice);
                return notice == SafeModeNotice.Missed;
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Only notices for which Clears is true remove the pending request; the others leave it for a
    /// later launch. The request is removed by saving a copy of the settings with PendingSafeMode
    /// set to null.
    /// </summary>
    private void SettleSafeModeAttempt(SafeModeNotice notice)
    {
        if (!SafeModeAttempts.Clears(notice))
            return;

        if (!_host!.TrySaveSettings(_host.Settings with { PendingSafeMode = null }, out _))
            AppLog.Warn("The Safe Mode note couldn't be cleared from the settings file");
    }

    private async Task ShowSafeModeMissedWhenKnownAsync(Task<bool> missed)
    {
        try
        {
            if (await missed)
                _vm?.ShowSafeModeMissedNotice();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"The Safe Mode check failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// The demo runs without single-instance ownership, hotkey, alerts, toasts or update checks,
    /// and uses software rendering.
    /// </summary>
    private void StartDemo(CliOptions options)
    {
        _host = AppHost.CreateDemo(options);
        _host.OwnsSingleInstance = false;
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        ThemeManager.Apply(_host.Settings.Theme);

        _vm = new MainViewModel(_host, this, Dispatcher);
        _window = new MainWindow(_vm) { Width = DemoWindowWidth, Height = DemoWindowHeight };
        MainWindow = _window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        _tray = new TrayController(_window, _vm, _host, ExitApp, PushLatestSnapshot);
        _window.EnsureContent();
        _window.Show();

        _host.Metrics.SnapshotReady += OnSnapshotReady;
        _host.Metrics.Start();

        if (options.DemoUpdate is { } update)
            _vm.ShowDemoUpdate(update);

        // Opens "free-it-now" only after the app check finishes. It polls once a second, then
        // stops the timer so the page opens once.
        if (options.DemoPage == "free-it-now")
        {
            OpenFreeItNowWhenChecked();
            return;
        }

        if (options.DemoPage == "tray")
            _window.ContentRendered += (_, _) => _tray.ShowMenuForDemo();
    }

    private void OpenFreeItNowWhenChecked()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (_vm is null || _vm.Home.IsCheckingApps)
                return;

            timer.Stop();
            _ = _vm.Home.OpenFreeItNowWhenReadyAsync();
        };
        timer.Start();
    }

    /// <summary>
    /// Skipped while hidden to the tray. Exit runs in finally so a throwing OnSnapshot can't hold
    /// the gate shut and block all later snapshots.
    /// </summary>
    private void OnSnapshotReady(MetricsSnapshot snapshot)
    {
        if (_tray is { IsHidden: true })
            return;

        if (!_snapshotGate.TryEnter())
            return;

        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                _vm?.OnSnapshot(snapshot);
            }
            finally
            {
                _snapshotGate.Exit();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Because snapshots are dropped while hidden, the tray controller can call this to hand the
    /// view model the newest one; it does nothing if none exists yet.
    /// </summary>
    private void PushLatestSnapshot()
    {
        var latest = _host?.Metrics.Latest;
        if (latest is not null)
            _vm?.OnSnapshot(latest);
    }

    private void OnInstanceCommand(InstanceCommand cmd)
    {
        _tray?.Show(cmd.Page, SettingsViewModel.TabFromName(cmd.Tab));
    }

    /// <summary>
    /// Alerts become toasts only when a tray icon exists.
    /// </summary>
    private void ShowAlert(Alert alert)
    {
        if (_host is null || _toasts is null || _tray is not { HasIcon: true })
            return;

        _toasts.Show(AlertToasts.ForAlert(alert, Text.Get), _host.Settings);
    }

    /// <summary>
    /// Waits up to 3 s for the toast click and forwards it to the running copy. It then loads
    /// settings from the executable's folder (or the base directory) and applies them to this
    /// copy's toasts. A settings failure is only logged; the result is whether the click was
    /// forwarded.
    /// </summary>
    private async Task<bool> ForwardToastClickAsync()
    {
        if (_toasts is null)
            return false;

        var click = await _toasts.WaitForClickAsync(TimeSpan.FromSeconds(3));
        var forwarded = await SingleInstance.ForwardMessagesAsync(InstanceMessages.ForToast(click));
        try
        {
            var folder = Path.GetDirectoryName(Environment.ProcessPath);
            var settings = new SettingsStore(
                string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).Load();
            _toasts.ApplySettings(settings);
        }
        catch (Exception ex)
        {
            AppLog.Warn("After a toast click: " + ex.Message);
        }
        return forwarded;
    }

    /// <summary>
    /// Closing hides the window to the tray instead, unless the app is exiting, the dispatcher is
    /// shutting down, or there is no tray icon to return through.
    /// </summary>
    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting || Dispatcher.HasShutdownStarted || _tray is not { HasIcon: true })
            return;

        e.Cancel = true;
        _tray.HideToTray();
    }

    private void ExitApp()
    {
        _exiting = true;
        Shutdown();
    }

    private void OnSettingsChanged()
    {
        if (_host is null)
            return;

        var settings = _host.Settings;
        _tray?.Apply(settings.TrayMode);
        _alerts?.UpdateSettings(settings);
        _toasts?.ApplySettings(settings);

        // The hotkey is re-registered only when tray mode or the hotkey text (compared ordinally)
        // changed since the last apply.
        if (settings.TrayMode != _hotkeyTrayMode || !string.Equals(settings.Hotkey, _hotkeyText, StringComparison.Ordinal))
            ApplyHotkey();
    }

    private void ApplyHotkey()
    {
        if (_hotkey is null || _host is null || _vm is null)
            return;

        var settings = _host.Settings;
        // Recorded before registering, so a failed attempt isn't retried on every settings change.
        _hotkeyTrayMode = settings.TrayMode;
        _hotkeyText = settings.Hotkey;

        if (!HotkeyPolicy.ShouldRegister(settings, _host.OwnsSingleInstance))
        {
            _hotkey.Unregister();
            // Reports a problem only when a hotkey is wanted but its text is invalid; otherwise no
            // message is shown.
            _vm.HotkeyProblem = HotkeyPolicy.IsWantedButInvalid(settings, _host.OwnsSingleInstance)
                ? Text.F(Strings.Settings_Hotkey_Failed, settings.Hotkey)
                : null;
            return;
        }

        var state = _hotkey.Register(settings.Hotkey);
        // The message prefers the combination the service parsed and falls back to the raw
        // settings text.
        var combination = _hotkey.Combination ?? settings.Hotkey;
        _vm.HotkeyProblem = state switch
        {
            HotkeyState.Conflict => Text.F(Strings.Settings_Hotkey_Conflict, combination),
            HotkeyState.Failed => Text.F(Strings.Settings_Hotkey_Failed, combination),
            _ => null
        };
    }

    /// <summary>
    /// Checks once at once, then on every interval tick; cancellation from OnExit ends the loop
    /// silently.
    /// </summary>
    private async Task RunUpdateChecksAsync(CancellationToken ct)
    {
        try
        {
            await CheckForUpdateOnceAsync(ct);
            using var timer = new PeriodicTimer(UpdateSchedule.Interval);
            while (await timer.WaitForNextTickAsync(ct))
                await CheckForUpdateOnceAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CheckForUpdateOnceAsync(CancellationToken ct)
    {
        if (_vm is null)
            return;

        try
        {
            var update = await _vm.CheckForUpdateAsync(ct);
            // TakeUpdateNotice comes last, so a notice is used up only when every other condition
            // allows the toast.
            if (update is not null
                && _tray is { HasIcon: true }
                && _host is not null
                && _toasts is not null
                && ToastPolicy.MayNotify(_host.Settings)
                && _vm.TakeUpdateNotice(update))
            {
                _toasts.Show(AlertToasts.ForUpdate(update.Version, BuildInfo.Version, Text.Get), _host.Settings);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warn("Update check: " + ex.Message);
        }
    }

    /// <summary>
    /// The elevated copy is started from a dedicated STA thread. If that is cancelled or fails,
    /// this copy keeps running and keeps the mutex. On success it releases the hotkey, tray and
    /// mutex before shutting down so the elevated copy can take them.
    /// </summary>
    public async Task<bool> RelaunchElevatedAsync(string page, string? tab = null)
    {
        if (_instance is null || _host is null)
            return false;

        var args = Relaunch.ForWindow(page, _host.OwnSid, tab);
        if (!await RunOnStaThread(() => Elevation.TryRelaunchElevated(args, () => { })))
        {
            AppLog.Info("Elevated restart cancelled or failed; still running, still holding the mutex");
            return false;
        }

        _hotkey?.Dispose();
        _hotkey = null;
        _tray?.Dispose();
        _instance.Release();
        _exiting = true;
        Shutdown();
        return true;
    }

    public bool Confirm(string message) => ConfirmDialog.Ask(ActiveDialogOwner(), message);

    public void Inform(string message) => ConfirmDialog.Tell(ActiveDialogOwner(), message);

    /// <summary>
    /// The owner is the last active window other than the main one, falling back to the main
    /// window.
    /// </summary>
    private Window? ActiveDialogOwner() =>
        Windows.OfType<Window>().LastOrDefault(w => w.IsActive && w != _window) ?? _window;

    public void ShowFreeItNow(FreeItNowViewModel vm)
    {
        new FreeItNowDialog(vm) { Owner = _window }.ShowDialog();
    }

    /// <summary>
    /// Runs work on a new background STA thread and hands back its result or exception.
    /// Continuations run asynchronously so awaiting code doesn't resume on that short-lived thread.
    /// </summary>
    private static Task<T> RunOnStaThread<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "FreeMyMemory.Elevate"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled UI exception", e.Exception);
        // Marked handled, which keeps the app running, only when a view model exists to show the
        // message; otherwise the exception is left unhandled.
        if (_vm is not null)
        {
            _vm.ShowMessage(Text.F(Strings.Message_Unexpected, e.Exception.Message));
            e.Handled = true;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _exiting = true;
        // Cancelling ends the update loop. The snapshot handler is removed before the services are
        // disposed so no late snapshot reaches a torn-down view model.
        _cts.Cancel();
        if (_host is not null)
            _host.Metrics.SnapshotReady -= OnSnapshotReady;

        _alerts?.Dispose();
        _hotkey?.Dispose();
        _tray?.Dispose();
        _instance?.Dispose();
        _host?.Dispose();
        ThemeManager.Shutdown();
        base.OnExit(e);
    }
}
