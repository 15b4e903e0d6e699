/*
 * Backs the settings window. Option tiles, toggles and alert boxes pass the user's pick to a
 * SettingsEditor built over the host's live settings, then re-read every bound value from that
 * editor, so the screen shows what was stored rather than what was clicked. Text boxes keep their
 * own raw text and error here, and a value reaches the editor only once it parses. Safe Mode,
 * startup-entry and update actions go through the main view model, and busy flags disable their
 * commands until each call returns. The main view model's property changes are forwarded, so a
 * hotkey problem or an update found elsewhere shows up on this page too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Core.Updates;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;
using FreeMyMemory.Themes;
namespace FreeMyMemory.ViewModels;
/// <summary>Which tile Settings lands on.</summary>
public enum SettingsTab
{
    General = 0,
    SafeMode = 1,
    About = 2,
    Privacy = 3,
}
/// <summary>
/// The Settings tiles. Every value is written the moment the user picks it, so leaving the window - or closing the
/// app - never loses anything, and the next open reads the canon back rather than a copy this page was holding.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IPage
{
    private const string RepoUrl = "https://github.com/example-dev/FreeMyMemory-Releases";
    private const string LicenseUrl = "https://github.com/example-dev/FreeMyMemory-Releases/blob/main/LICENSE";
    private const string WebsiteUrl = "https://memory-app.example";
    private readonly MainViewModel _main;
    private readonly SettingsEditor _editor;
    private string? _alertMemoryError;
    private string? _alertCpuError;
    private string? _alertSustainError;
    private string? _alertAppError;
    private string? _hotkeyError;
    /// <summary>
    /// The update last found, either by a check here or as reported by the main view model; it
    /// feeds the notes, the runtime line and the download link.
    /// </summary>
    private UpdateInfo? _found;
    private bool _safeModeBusy;
    private bool _checking;
    private IReadOnlyList<DocBlock>? _privacy;
    /// <summary>
    /// Read once in the constructor and again only after UpdateStartupEntry runs, so it does not
    /// track changes made elsewhere while the page exists.
    /// </summary>
    private bool _startupMoved;
    /// <summary>
    /// Raw text of the four alert boxes and the hotkey box. It is kept exactly as typed, even when
    /// invalid, so a bad entry stays visible next to its error; only LoadFromSettings overwrites it
    /// from the stored settings.
    /// </summary>
    private string _alertMemoryText = "";
    private string _alertCpuText = "";
    private string _alertSustainText = "";
    private string _alertAppText = "";
    private string _hotkeyText = "";
    public SettingsViewModel(MainViewModel main)
    {
        ArgumentNullException.ThrowIfNull(main);
        _main = main;
        var host = main.Host;
        // The current delegate reads host.Settings on every call, so _editor.Current is always the
        // live stored value. Saving hands SaveSettings a function that ignores the old settings
        // and returns the editor's new ones whole.
        _editor = new SettingsEditor(
            current: () => host.Settings,
            save: next => main.SaveSettings(_ => next),
            startWithWindows: host.StartWithWindows,
            applyInterval: interval => host.Metrics.Interval = interval,
            applyTheme: ThemeManager.Apply);
        // SyncFromSettings lights tile i when (int)s.Theme equals i, so these tiles must stay in
        // the numeric order of ThemeMode's values.
        ThemeChoices = new[]
        {
            new SettingChoice("Theme", Strings.Theme_Dark, () => Apply(_editor.SetTheme(ThemeMode.Dark))),
            new SettingChoice("Theme", Strings.Theme_Light, () => Apply(_editor.SetTheme(ThemeMode.Light))),
            new SettingChoice("Theme", Strings.Theme_System, () => Apply(_editor.SetTheme(ThemeMode.System))),
        };
        // Each label comes from the resource key "Refresh_" plus the interval; for 1000 the key is
        // "Refresh_1000", and when that lookup returns null the bare number "1000" is shown. The
        // list keeps SettingsEditor.RefreshChoices' order, which SyncFromSettings relies on to
        // pair tiles with intervals by index.
        RefreshChoices = SettingsEditor.RefreshChoices
                                        .Select(ms => new SettingChoice(
                                            "Refresh",
                                            Text.Get("Refresh_" + ms) ?? ms.ToString(CultureInfo.CurrentCulture),
                                            () => Apply(_editor.SetRefreshMs(ms))))
                                        .ToList();
        // Enum.GetValues returns the values sorted by their numeric value, and SyncFromSettings
        // matches tile i to (int)Protection == i, which holds only while ProtectionLevel's values
        // run 0, 1, 2… without gaps.
        ProtectionChoices = Enum.GetValues<ProtectionLevel>()
                                        .Select(l => new SettingChoice("Protection", Text.Level(l), () => Apply(_editor.SetDefaultProtection(l))))
                                        .ToList();
        EnterSafeModeCommand = new AsyncRelayCommand(() => EnterSafeModeAsync(SafeModeKind.Minimal), () => CanUseSafeMode);
        EnterSafeModeNetworkCommand = new AsyncRelayCommand(() => EnterSafeModeAsync(SafeModeKind.Network), () => CanUseSafeMode);
        CleanUpSafeModeCommand = new AsyncRelayCommand(CleanUpSafeModeAsync, () => CanUseSafeMode);
        OpenGitHubCommand = new RelayCommand(() => _main.OpenWebLink(RepoUrl));
        OpenLicenseCommand = new RelayCommand(() => _main.OpenWebLink(LicenseUrl));
        OpenWebsiteCommand = new RelayCommand(() => _main.OpenWebLink(WebsiteUrl));
        ShowPrivacyCommand = new RelayCommand(() => Tab = SettingsTab.Privacy);
        ForgetUsualCommand = new RelayCommand(Forget);
        // Disabled while update checks are turned off or a check is still running; both conditions
        // are re-evaluated through NotifyCanExecuteChanged in SyncFromSettings and CheckNowAsync.
        CheckNowCommand = new AsyncRelayCommand(CheckNowAsync, () => UpdateCheck && !_checking);
        // _found is read when the command runs, so it opens whichever update is current at that
        // moment; with none found it passes null.
        DownloadCommand = new RelayCommand(() => _main.OpenWebLink(_found?.DownloadUrl));
        UpdateStartupEntryCommand = new RelayCommand(UpdateStartupEntry);
        _startupMoved = _editor.StartupEntryMoved;
        // Mirror what the shell says back to this tile: a hotkey it could not lock, an update another tile found on start-up.
        main.PropertyChanged += (_, e) =>
        {
            // Only a non-null Update is shown. If the main view model later clears Update, the
            // update already held in _found stays on this page.
            if (e.PropertyName == nameof(MainViewModel.HotkeyProblem)) OnPropertyChanged(nameof(HotkeyProblem));
            else if (e.PropertyName == nameof(MainViewModel.Update) && main.Update is { } found) ShowFoundUpdate(found);
        };
        // Runs after every choice list and command exists, because SyncFromSettings walks the
        // lists and notifies CheckNowCommand.
        LoadFromSettings();
    }
    /// <summary>
    /// Case-sensitive, and only these two names map to a tab; anything else, including "general" or
    /// "privacy", gives null.
    /// </summary>
    public static SettingsTab? TabFromName(string name) => name switch
    {
        "safemode" => SettingsTab.SafeMode,
        "about" => SettingsTab.About,
        _ => null,
    };
    public SettingsTab Tab
    {
        get;
        set
        {
            // SetProperty returns false when the tab is unchanged, which skips the flag
            // notifications below.
            if (!SetProperty(ref field, value))
                return;
            OnPropertyChanged(nameof(IsGeneralTab));
            OnPropertyChanged(nameof(IsSafeModeTab));
            OnPropertyChanged(nameof(IsAboutTab));
            OnPropertyChanged(nameof(IsPrivacyTab));
            // PrivacyBlocks is built lazily and cached, so the view is told about it when the
            // privacy tab is entered.
            if (value == SettingsTab.Privacy)
                OnPropertyChanged(nameof(PrivacyBlocks));
        }
    }
    public bool IsGeneralTab
    {
        get => Tab == SettingsTab.General;
        set
        {
            // Radio buttons also write false to the tile being left; ignoring false leaves the tab
            // to the tile that was set to true.
            if (value)
                Tab = SettingsTab.General;
        }
    }
    public bool IsSafeModeTab
    {
        get => Tab == SettingsTab.SafeMode;
        set
        {
            if (value)
                Tab = SettingsTab.SafeMode;
        }
    }
    public bool IsAboutTab
    {
        get => Tab == SettingsTab.About;
        set
        {
            if (value)
                Tab = SettingsTab.About;
        }
    }
    public bool IsPrivacyTab
    {
        get => Tab == SettingsTab.Privacy;
        set
        {
            if (value)
                Tab = SettingsTab.Privacy;
        }
    }
    public void OnShown()
    {
        // Re-reads everything on each show, which throws away any invalid text still left in a box
        // and clears its error.
        LoadFromSettings();
    }
    public void OnHidden()
    {
    }
    public IReadOnlyList<SettingChoice> ThemeChoices
    {
        get;
    }
    public IReadOnlyList<SettingChoice> RefreshChoices
    {
        get;
    }
    public IReadOnlyList<SettingChoice> ProtectionChoices
    {
        get;
    }
    public bool TrayMode
    {
        get => _editor.Current.TrayMode;
        set => Apply(_editor.SetTrayMode(value));
    }
    /// <summary>
    /// Visible only while tray mode is off; it is re-raised in SyncFromSettings because it derives
    /// from the stored TrayMode.
    /// </summary>
    public bool ShowHotkeyTrayOnly => !_editor.Current.TrayMode;
    public bool StartWithWindows
    {
        get => _editor.StartWithWindowsOn;
        set
        {
            var result = _editor.SetStartWithWindows(value);
            // Apply still runs after a failure, so the toggle is re-read from StartWithWindowsOn
            // and drops back if the change did not take.
            if (result.Outcome == SettingOutcome.Failed)
                _main.ShowMessage(Text.F(Strings.Settings_StartWithWindows_Failed, result.Error));
            Apply(result);
        }
    }
    public bool UpdateCheck
    {
        get => _editor.Current.UpdateCheck;
        set => Apply(_editor.SetUpdateCheck(value));
    }
    public bool AlertsEnabled
    {
        get => _editor.Current.AlertsEnabled;
        set => Apply(_editor.SetAlertsEnabled(value));
    }
    public bool AlertUsualEnabled
    {
        get => _editor.Current.AlertUsualEnabled;
        set
        {
            Apply(_editor.SetAlertUsualEnabled(value));
            // The old status is cleared first, so that after switching off, the status shown is
            // only the result of the Forget call below.
            UsualStatus = null;
            if (!value) Forget();
        }
    }
    public IRelayCommand ForgetUsualCommand
    {
        get;
    }
    public string? UsualStatus
    {
        get; private set => SetProperty(ref field, value);
    }
    /// <summary>
    /// Shows whether the host reported success; the status stays until the toggle is changed again.
    /// </summary>
    private void Forget() => UsualStatus = _main.Host.ForgetUsual()
        ? Strings.Settings_UsualForgotten
        : Strings.Settings_UsualForgetFailed;
    public bool ShowStartupMoved => _startupMoved;
    /// <summary>The recovery note only earns its three lines while a window is waiting to open; in the tray it opens when clicked.</summary>
    public bool ShowStartupMovedTrayNote => _startupMoved && !_editor.Current.TrayMode;
    public IRelayCommand UpdateStartupEntryCommand
    {
        get;
    }
    private void UpdateStartupEntry()
    {
        var result = _editor.UpdateStartupEntry();
        if (result.Outcome == SettingOutcome.Failed)   // cancelling the admin prompt is not an error; the note stays
        {
            _main.ShowMessage(Text.F(Strings.Settings_StartupMoved_Failed, result.Error));
            return;
        }
        // Every outcome other than Failed, including a cancelled prompt, lands here and re-reads
        // StartupEntryMoved, so the note disappears only once the editor reports the entry as
        // moved.
        _startupMoved = _editor.StartupEntryMoved;
        OnPropertyChanged(nameof(ShowStartupMoved));
        OnPropertyChanged(nameof(ShowStartupMovedTrayNote));
        SyncFromSettings();   // the box, the mode and the protection default may all have just changed
    }
    public string? HotkeyProblem => _main.HotkeyProblem;
    public string AlertMemoryText
    {
        get => _alertMemoryText;
        // The raw text is trimmed before parsing, so "  75 " is handed to TryParseWhole as "75"
        // with bounds 50 and 100; when TryParseWhole returns false the lambda yields null, which
        // Commit shows as the percent error and the stored value is left as it was.
        set => Commit(ref _alertMemoryText, value, nameof(AlertMemoryError), e => _alertMemoryError = e,
            t => SettingsEditor.TryParseWhole(t, SettingsEditor.MinAlertPercent, SettingsEditor.MaxAlertPercent, out var v) ? _editor.SetAlertMemoryPercent(v) : null, Strings.Settings_Error_Percent);
    }
    public string AlertCpuText
    {
        get => _alertCpuText;
        set => Commit(ref _alertCpuText, value, nameof(AlertCpuError), e => _alertCpuError = e,
            t => SettingsEditor.TryParseWhole(t, SettingsEditor.MinAlertPercent, SettingsEditor.MaxAlertPercent, out var v) ? _editor.SetAlertCpuPercent(v) : null, Strings.Settings_Error_Percent);
    }
    public string AlertSustainText
    {
        get => _alertSustainText;
        set => Commit(ref _alertSustainText, value, nameof(AlertSustainError), e => _alertSustainError = e,
            t => SettingsEditor.TryParseWhole(t, SettingsEditor.MinSustainSeconds, SettingsEditor.MaxSustainSeconds, out var v) ? _editor.SetAlertSustainSeconds(v) : null, Strings.Settings_Error_Seconds);
    }
    public string AlertAppText
    {
        get => _alertAppText;
        // Same pattern as the other alert boxes, but TryParseWhole gets the bounds 25 and 90, and
        // the error text is the one for app share.
        set => Commit(ref _alertAppText, value, nameof(AlertAppError), e => _alertAppError = e,
            t => SettingsEditor.TryParseWhole(t, SettingsEditor.MinAppSharePercent, SettingsEditor.MaxAppSharePercent, out var v) ? _editor.SetAlertAppSharePercent(v) : null, Strings.Settings_Error_AppShare);
    }
    public string HotkeyText
    {
        get => _hotkeyText;
        // HotkeyFormat.IsValid gates the save; a rejected string keeps its text and gets the
        // hotkey error, and the editor is never called.
        set => Commit(ref _hotkeyText, value, nameof(HotkeyError), e => _hotkeyError = e,
            t => HotkeyFormat.IsValid(t) ? _editor.SetHotkey(t) : null, Strings.Settings_Error_Hotkey);
    }
    public string? AlertMemoryError => _alertMemoryError;
    public string? AlertCpuError => _alertCpuError;
    public string? AlertSustainError => _alertSustainError;
    public string? AlertAppError => _alertAppError;
    public string? HotkeyError => _hotkeyError;
    private void Commit(ref string field, string? value, string errorName, Action<string?> setError,
        Func<string, SettingResult?> save, string errorText)
    {
        // A null from the binding becomes an empty string, so the getter never returns null and
        // Trim cannot throw.
        field = value ?? "";
        var result = save(field.Trim());
        // An error shows when parsing failed (null) or when the editor answered Invalid;
        // any other outcome clears the error.
        setError(result is null || result.Outcome == SettingOutcome.Invalid ? errorText : null);
        OnPropertyChanged(errorName);
    }
    private void Apply(SettingResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The outcome itself is not inspected. Every change, even a rejected one, ends by
        // re-reading all tiles and toggles from the stored settings, so the screen cannot drift
        // from what was saved.
        SyncFromSettings();
    }
    private void LoadFromSettings()
    {
        var s = _editor.Current;
        // Backing fields are written directly rather than through the setters, so loading never
        // triggers a save; the change notices are raised together below.
        _alertMemoryText = s.AlertMemoryPercent.ToString(CultureInfo.CurrentCulture);
        _alertCpuText = s.AlertCpuPercent.ToString(CultureInfo.CurrentCulture);
        _alertSustainText = s.AlertSustainSeconds.ToString(CultureInfo.CurrentCulture);
        _alertAppText = s.AlertAppSharePercent.ToString(CultureInfo.CurrentCulture);
        _hotkeyText = s.Hotkey;
        _alertMemoryError = _alertCpuError = _alertSustainError = _alertAppError = _hotkeyError = null;
        foreach (var name in new[] { nameof(AlertMemoryText), nameof(AlertCpuText), nameof(AlertSustainText), nameof(AlertAppText), nameof(HotkeyText), nameof(AlertMemoryError), nameof(AlertCpuError), nameof(AlertSustainError), nameof(AlertAppError), nameof(HotkeyError) })
            OnPropertyChanged(name);
        SyncFromSettings();
    }
    private void SyncFromSettings()
    {
        var s = _editor.Current;
        for (var i = 0; i < ThemeChoices.Count; i++) ThemeChoices[i].Sync((int)s.Theme == i);
        // No refresh tile is lit when the stored interval is not one of
        // SettingsEditor.RefreshChoices.
        for (var i = 0; i < RefreshChoices.Count; i++) RefreshChoices[i].Sync(SettingsEditor.RefreshChoices[i] == s.RefreshMs);
        for (var i = 0; i < ProtectionChoices.Count; i++) ProtectionChoices[i].Sync((int)s.Protection == i);
        OnPropertyChanged(nameof(TrayMode));
        OnPropertyChanged(nameof(ShowHotkeyTrayOnly));
        OnPropertyChanged(nameof(ShowStartupMovedTrayNote));
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(UpdateCheck));
        OnPropertyChanged(nameof(AlertsEnabled));
        OnPropertyChanged(nameof(AlertUsualEnabled));
        // ShowUpdateOff derives from UpdateCheck and needs its own notice; CheckNowCommand's
        // CanExecute depends on UpdateCheck as well.
        OnPropertyChanged(nameof(ShowUpdateOff));
        CheckNowCommand.NotifyCanExecuteChanged();
    }
    public bool IsInSafeMode => _main.Host.IsSafeMode;
    public bool ShowAdminHint => !_main.Host.IsAdmin;
    /// <summary>
    /// Shared by all three Safe Mode commands: they are disabled while one of them runs, and
    /// whenever the host reports it is already in Safe Mode.
    /// </summary>
    private bool CanUseSafeMode => !_safeModeBusy && !IsInSafeMode;
    public IAsyncRelayCommand EnterSafeModeCommand
    {
        get;
    }
    public IAsyncRelayCommand EnterSafeModeNetworkCommand
    {
        get;
    }
    public IAsyncRelayCommand CleanUpSafeModeCommand
    {
        get;
    }
    public string? SafeModeStatus
    {
        get; private set => SetProperty(ref field, value);
    }
    private async Task EnterSafeModeAsync(SafeModeKind kind)
    {
        // Set before the await and cleared in finally, so the commands come back even when the
        // flow throws.
        SetSafeModeBusy(true);
        try
        {
            var outcome = await _main.CreateSafeModeFlow().EnterAsync(kind);
            if (outcome == SafeModeOutcome.Started)   // no window reopens on the far side, so this is the only words left
                SafeModeStatus = Strings.SafeMode_Restarting;
            // Called for every outcome, after the restarting status has been set.
            _main.ShowSafeModeOutcome(outcome, Strings.SafeMode_Failed);
        }
        catch (Exception e)
        {
            AppLog.Error("Restart in Safe Mode failed", e);
            _main.ShowMessage(Strings.SafeMode_Failed);
        }
        finally { SetSafeModeBusy(false); }
    }
    private async Task CleanUpSafeModeAsync()
    {
        SetSafeModeBusy(true);
        try
        {
            // A null count means nothing was attempted; the admin offer is shown and
            // SafeModeStatus keeps its previous text.
            if (await _main.CreateSafeModeFlow().CleanUpAsync() is not { } removed)
            {
                _main.OfferAdmin();
                return;
            }
            // Picks the wording by count: 0 and 1 have their own strings, and 3 formats
            // SafeMode_Cleanup_Many with 3.
            SafeModeStatus = removed switch
            {
                0 => Strings.SafeMode_Cleanup_None,
                1 => Strings.SafeMode_Cleanup_One,
                var n => Text.F(Strings.SafeMode_Cleanup_Many, n),
            };
        }
        catch (Exception e)
        {
            AppLog.Error("Safe Mode cleanup failed", e);
            _main.ShowMessage(Text.F(Strings.Message_Unexpected, e.Message));
        }
        finally { SetSafeModeBusy(false); }
    }
    private void SetSafeModeBusy(bool busy)
    {
        // Each command caches its CanExecute result, so all three must be told when the flag
        // flips.
        _safeModeBusy = busy;
        EnterSafeModeCommand.NotifyCanExecuteChanged();
        EnterSafeModeNetworkCommand.NotifyCanExecuteChanged();
        CleanUpSafeModeCommand.NotifyCanExecuteChanged();
    }
    public string VersionText => UpdateText.AboutVersion(AppHost.Variant, BuildInfo.Version, Text.Get);
    public IRelayCommand OpenGitHubCommand
    {
        get;
    }
    public IRelayCommand OpenLicenseCommand
    {
        get;
    }
    public IRelayCommand OpenSupportCommand => _main.OpenSupportCommand;
    public IRelayCommand OpenWebsiteCommand
    {
        get;
    }
    public IRelayCommand ShowPrivacyCommand
    {
        get;
    }
    public IAsyncRelayCommand CheckNowCommand
    {
        get;
    }
    public IRelayCommand DownloadCommand
    {
        get;
    }
    public bool ShowUpdateOff => !UpdateCheck;
    public string? UpdateStatus
    {
        get; private set => SetProperty(ref field, value);
    }
    /// <summary>
    /// An empty notes string counts as no notes and gives null.
    /// </summary>
    public string? UpdateNotes => _found is { Notes: { Length: > 0 } notes } ? notes : null;
    public bool HasUpdate => _found is not null;
    public string UpdateRuntimeText => MainViewModel.RuntimeLine(_found);
    private void ShowFoundUpdate(UpdateInfo found)
    {
        _found = found;
        UpdateStatus = UpdateText.Available(BuildInfo.Version, found.Version, Text.Get);
        OnPropertyChanged(nameof(UpdateNotes));
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(UpdateRuntimeText));
    }
    private async Task CheckNowAsync()
    {
        // Set before the status and the await, so a second click is disabled for the whole check.
        _checking = true;
        CheckNowCommand.NotifyCanExecuteChanged();
        UpdateStatus = Strings.About_Checking;
        try
        {
            var result = await _main.CheckForUpdateNowAsync(CancellationToken.None);
            _found = result.Found;
            // A found update wins. Otherwise the outcome is mapped to a resource key through
            // AboutPage.UpdateStatusKey, and Text.Get looks up the text for that key.
            UpdateStatus = _found is { } found
                ? UpdateText.Available(BuildInfo.Version, found.Version, Text.Get)
                : Text.Get(AboutPage.UpdateStatusKey(result.Outcome));
        }
        catch (Exception e)
        {
            AppLog.Warn("Update check: " + e.Message);
            // A failed check also drops any update found earlier, so the download link and notes
            // disappear.
            _found = null;
            UpdateStatus = Strings.About_Update_Failed;
        }
        finally
        {
            // The finally block raises the notices for _found on every path, because both the try
            // and the catch may have replaced it.
            _checking = false;
            CheckNowCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(UpdateNotes));
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(UpdateRuntimeText));
        }
    }
    /// <summary>
    /// The privacy policy, rendered from the PRIVACY.md that is compiled into the exe.
    /// </summary>
    public IReadOnlyList<DocBlock> PrivacyBlocks => _privacy ??= LoadPrivacy();
    private static IReadOnlyList<DocBlock> LoadPrivacy()
    {
        static IReadOnlyList<DocBlock> Missing() => new[]
        {
            new DocBlock(DocBlockKind.Paragraph, new[] { new DocSpan(Strings.Privacy_Missing, false, false) }),
        };
        try
        {
            // The resource name must match the one the PRIVACY.md file is embedded under; a
            // mismatch returns null here and shows the fallback text.
            using var stream = typeof(SettingsViewModel).Assembly.GetManifestResourceStream("FreeMyMemory.PRIVACY.md");
            if (stream is null) return Missing();
            using var reader = new StreamReader(stream);
            var blocks = SimpleMarkdown.Parse(reader.ReadToEnd());
            // An empty parse also falls back, so the page never shows a blank policy. Whatever
            // comes back is cached by PrivacyBlocks, so a failure is not retried while this view
            // model lives.
            return blocks.Count > 0 ? blocks : Missing();
        }
        catch (Exception e)
        {
            AppLog.Error("Reading the privacy policy failed", e);
            return Missing();
        }
    }
}
