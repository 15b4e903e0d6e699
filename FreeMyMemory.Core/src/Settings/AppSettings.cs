/*
 * An immutable record of user settings whose values come from either a parameterless constructor
 * or a JSON-bound constructor with the same defaults. Changed copies are derived with `with`
 * expressions, and neither constructor checks ranges. Callers are expected to run Clamped after
 * loading or editing to force every numeric, enum and hotkey value back into range, leaving the
 * booleans, dates, version and safe-mode fields untouched.
 */
namespace FreeMyMemory.Core.Settings;

using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.SystemInfo;

/// <summary>
/// User-tunable application settings. Immutable — use <c>with</c> to derive a changed
/// copy; <see cref="Clamped"/> brings every value back into its allowed range.
/// </summary>
public sealed record AppSettings
{
    /// <summary>Refresh-interval choices shown in the UI, in milliseconds.</summary>
    public static readonly IReadOnlyList<int> AllowedRefreshMs = [500, 1000, 2000, 5000];

    /// <summary>
    /// Serves both as the constructor default and as the fallback Clamped uses when the stored
    /// hotkey is null, empty or whitespace.
    /// </summary>
    public const string DefaultHotkey = "Ctrl+Shift+M";

    /// <summary>Lower bound for the "biggest app is using X%" threshold.</summary>
    public const int MinAppSharePercent = 25;

    /// <summary>Upper bound for the "biggest app is using X%" threshold.</summary>
    public const int MaxAppSharePercent = 90;

    /// <summary>Default "biggest app is using X%" threshold.</summary>
    public const int DefaultAppSharePercent = 50;

    /// <summary>
    /// Chains to the JSON constructor and restates the defaults for the first twelve values; the
    /// remaining parameters fall back to their own defaults, so both paths yield identical
    /// settings.
    /// </summary>
    public AppSettings() : this(
        theme: ThemeMode.Dark,
        refreshMs: 1_000,
        protection: ProtectionLevel.Novice,
        trayMode: false,
        startWithWindows: false,
        alertsEnabled: true,
        alertMemoryPercent: 90,
        alertCpuPercent: 90,
        alertSustainSeconds: 30,
        alertAppSharePercent: DefaultAppSharePercent,
        hotkey: DefaultHotkey,
        updateCheck: true) { }

    /// <summary>
    /// System.Text.Json builds instances through this constructor, matching JSON properties to
    /// parameters by name. Keys missing from a stored file take the parameter defaults, so a file
    /// written before a setting existed still loads.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public AppSettings(
        ThemeMode theme = ThemeMode.Dark,
        int refreshMs = 1_000,
        ProtectionLevel protection = ProtectionLevel.Novice,
        bool trayMode = false,
        bool startWithWindows = false,
        bool alertsEnabled = true,
        int alertMemoryPercent = 90,
        int alertCpuPercent = 90,
        int alertSustainSeconds = 30,
        int alertAppSharePercent = DefaultAppSharePercent,
        string hotkey = DefaultHotkey,
        bool updateCheck = true,
        DateTime? lastUpdateCheckUtc = null,
        string? notifiedUpdateVersion = null,
        SafeModeAttempt? pendingSafeMode = null,
        DateTime? updatesWaitingSeenBootUtc = null,
        bool alertUsualEnabled = true,
        bool homeCanCloseOpen = true,
        bool homeInUseOpen = false,
        bool homeCheckFirstOpen = false,
        bool homeWindowsNeedsOpen = false)
    {
        // Values are copied as given, so out-of-range input persists until Clamped runs.
        Theme = theme;
        RefreshMs = refreshMs;
        Protection = protection;
        TrayMode = trayMode;
        StartWithWindows = startWithWindows;
        AlertsEnabled = alertsEnabled;
        AlertMemoryPercent = alertMemoryPercent;
        AlertCpuPercent = alertCpuPercent;
        AlertSustainSeconds = alertSustainSeconds;
        AlertAppSharePercent = alertAppSharePercent;
        Hotkey = hotkey;
        UpdateCheck = updateCheck;
        LastUpdateCheckUtc = lastUpdateCheckUtc;
        NotifiedUpdateVersion = notifiedUpdateVersion;
        PendingSafeMode = pendingSafeMode;
        UpdatesWaitingSeenBootUtc = updatesWaitingSeenBootUtc;
        AlertUsualEnabled = alertUsualEnabled;
        HomeCanCloseOpen = homeCanCloseOpen;
        HomeInUseOpen = homeInUseOpen;
        HomeCheckFirstOpen = homeCheckFirstOpen;
        HomeWindowsNeedsOpen = homeWindowsNeedsOpen;
    }

    /// <summary>
    /// Clamped resets any value outside the defined ThemeMode members to Dark.
    /// </summary>
    public ThemeMode Theme { get; init; }

    /// <summary>
    /// Clamped accepts only the values listed in AllowedRefreshMs; for example, 750 becomes 1000.
    /// </summary>
    public int RefreshMs { get; init; }

    /// <summary>
    /// An integer that is not a defined ProtectionLevel, such as one read from a hand-edited file,
    /// is reset to Novice by Clamped.
    /// </summary>
    public ProtectionLevel Protection { get; init; }

    public bool TrayMode { get; init; }

    public bool StartWithWindows { get; init; }

    /// <summary>
    /// Clamped enforces the alert ranges whether or not alerts are enabled. Memory and CPU are held
    /// to 50–100, sustain to 5–600 seconds and app share to 25–90, so a memory threshold of 30
    /// becomes 50 and a sustain of 900 becomes 600.
    /// </summary>
    public bool AlertsEnabled { get; init; }

    /// <summary>"Memory above X%" threshold.</summary>
    public int AlertMemoryPercent { get; init; }

    /// <summary>"CPU above X%" threshold.</summary>
    public int AlertCpuPercent { get; init; }

    /// <summary>How many seconds a breach must hold before alerting (default 30, max 10 min).</summary>
    public int AlertSustainSeconds { get; init; }

    /// <summary>Threshold for "biggest app is using X% of memory".</summary>
    public int AlertAppSharePercent { get; init; }

    public bool AlertUsualEnabled { get; init; }

    /// <summary>Whether the Can-close card is shown open by default.</summary>
    public bool HomeCanCloseOpen { get; init; }

    /// <summary>Whether the In-use-right-now card is shown open by default.</summary>
    public bool HomeInUseOpen { get; init; }

    /// <summary>Whether the Check-first card is shown open by default.</summary>
    public bool HomeCheckFirstOpen { get; init; }

    /// <summary>Whether the Windows-needs card is shown open by default.</summary>
    public bool HomeWindowsNeedsOpen { get; init; }

    /// <summary>
    /// Clamped does not check the key format; it only replaces null, empty or whitespace text with
    /// DefaultHotkey.
    /// </summary>
    public string Hotkey { get; init; }

    public bool UpdateCheck { get; init; }

    /// <summary>Last time the update check ran (null = never).</summary>
    public DateTime? LastUpdateCheckUtc { get; init; }

    /// <summary>The version the user was already notified about.</summary>
    public string? NotifiedUpdateVersion { get; init; }

    /// <summary>
    /// Null by default, and Clamped passes it through unchanged.
    /// </summary>
    public SafeModeAttempt? PendingSafeMode { get; init; }

    /// <summary>
    /// Null by default, and it is carried through Clamped as stored, like LastUpdateCheckUtc.
    /// </summary>
    public DateTime? UpdatesWaitingSeenBootUtc { get; init; }

    /// <summary>
    /// Returns a copy with all numeric values clamped to their allowed ranges and enum
    /// values defaulted if out of range. Idempotent — safe to call more than once.
    /// </summary>
    public AppSettings Clamped() => this with
    {
        Protection = Enum.IsDefined(Protection) ? Protection : ProtectionLevel.Novice,
        Theme = Enum.IsDefined(Theme) ? Theme : ThemeMode.Dark,
        RefreshMs = AllowedRefreshMs.Contains(RefreshMs) ? RefreshMs : 1_000,
        AlertMemoryPercent = Math.Clamp(AlertMemoryPercent, 50, 100),
        AlertCpuPercent = Math.Clamp(AlertCpuPercent, 50, 100),
        AlertSustainSeconds = Math.Clamp(AlertSustainSeconds, 5, 600),
        AlertAppSharePercent = Math.Clamp(AlertAppSharePercent, MinAppSharePercent, MaxAppSharePercent),
        Hotkey = string.IsNullOrWhiteSpace(Hotkey) ? DefaultHotkey : Hotkey,
    };
}
