/*
 * Applies each settings-page change to an immutable AppSettings snapshot and reports a
 * SettingResult. Every setter validates its input first, returning Invalid without touching
 * anything. It then goes through Change, which reads the current settings through the supplied
 * delegate, makes a `with` copy, and saves only when the copy differs. Theme and refresh interval
 * also push the new value into their optional live callbacks. The startup-entry setters call
 * IStartWithWindows before saving, so the entry and the saved flag move together, and a failure on
 * either side comes back as Failed or NotSaved.
 */
namespace FreeMyMemory.Core.Pages;

using System.Globalization;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.SystemInfo;

/// <summary>What a setting change amounted to -- the only thing the page's surface cares about.</summary>
public enum SettingOutcome
{
    /// <summary>Saved; if the change is a live one, it has taken effect.</summary>
    Saved,
    /// <summary>
    /// Already what was asked for -- nothing to save, and nothing to say about it.
    /// </summary>
    Unchanged,
    /// <summary>Not saved, and the setting is exactly as it was.</summary>
    NotSaved,
    /// <summary>Some of what Windows was asked for did not happen, and said why; the rest of the settings stand.</summary>
    Failed,
    /// <summary>Not an option. Impossible from the page's own controls; the honest answer for a shell that may ask anyway.</summary>
    Invalid,
}

/// <summary>
/// What a setting change reports back: the outcome and, on a failure, why.
/// </summary>
public sealed record SettingResult(SettingOutcome Outcome, string? Error = null)
{
    /// <summary>
    /// Shared instances for the two outcomes that never carry error text. SettingResult is a
    /// record, so these compare equal by value to any new result with the same outcome.
    /// </summary>
    public static readonly SettingResult Unchanged = new(SettingOutcome.Unchanged);
    public static readonly SettingResult Invalid = new(SettingOutcome.Invalid);
}

/// <summary>
/// Turns a settings page gesture into a change -- saved or kept, live or not -- and answers for
/// what really happened. Platform-free: the shell supplies the store, the Windows-startup
/// entry and the two live effects; nothing about any of them is cached.
/// </summary>
public sealed class SettingsEditor
{
    /// <summary>
    /// Inclusive bounds for the numeric setters below. The same pairs fit TryParseWhole's min and
    /// max.
    /// </summary>
    public const int MinAlertPercent = 50;
    public const int MaxAlertPercent = 100;
    public const int MinSustainSeconds = 5;
    public const int MaxSustainSeconds = 600;
    public const int MinAppSharePercent = 25;
    public const int MaxAppSharePercent = 90;

    /// <summary>
    /// Called on every read, so each operation starts from whatever the store holds at that moment.
    /// Nothing is kept between calls.
    /// </summary>
    private readonly Func<AppSettings> _current;
    /// <summary>
    /// A false return means the store did not write; Change reports it as NotSaved.
    /// </summary>
    private readonly Func<AppSettings, bool> _save;
    private readonly IStartWithWindows _startWithWindows;
    /// <summary>
    /// When null, a change is only saved, with nothing applied live.
    /// </summary>
    private readonly Action<TimeSpan>? _applyInterval;
    private readonly Action<ThemeMode>? _applyTheme;

    public SettingsEditor(
        Func<AppSettings> current,
        Func<AppSettings, bool> save,
        IStartWithWindows startWithWindows,
        Action<TimeSpan>? applyInterval = null,
        Action<ThemeMode>? applyTheme = null)
    {
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _startWithWindows = startWithWindows ?? throw new ArgumentNullException(nameof(startWithWindows));
        _applyInterval = applyInterval;
        _applyTheme = applyTheme;
    }

    /// <summary>The settings as they stand right now.</summary>
    public AppSettings Current => _current();

    /// <summary>The refresh-interval choices, as milliseconds.</summary>
    public static IReadOnlyList<int> RefreshChoices => AppSettings.AllowedRefreshMs;

    public SettingResult SetTheme(ThemeMode mode)
    {
        // Enum.IsDefined refuses a cast integer that names no member, such as (ThemeMode)99.
        if (!Enum.IsDefined(mode)) return SettingResult.Invalid;
        SettingResult result = Change(s => s with { Theme = mode });
        // Skipped on Unchanged, so picking the theme already in force does not apply it again.
        if (result.Outcome != SettingOutcome.Unchanged) _applyTheme?.Invoke(mode);
        return result;
    }

    public SettingResult SetRefreshMs(int ms)
    {
        // Only exact members of AllowedRefreshMs pass; any other value, however close to one, is
        // Invalid.
        if (!AppSettings.AllowedRefreshMs.Contains(ms)) return SettingResult.Invalid;
        SettingResult result = Change(s => s with { RefreshMs = ms });
        // The callback receives a TimeSpan, so 500 arrives as half a second.
        if (result.Outcome != SettingOutcome.Unchanged) _applyInterval?.Invoke(TimeSpan.FromMilliseconds(ms));
        return result;
    }

    public SettingResult SetDefaultProtection(ProtectionLevel level)
    {
        if (!Enum.IsDefined(level)) return SettingResult.Invalid;
        return Change(s => s with { Protection = level });
    }

    public SettingResult SetTrayMode(bool on)
    {
        // Only leaving the tray while startup is on needs Windows. Every other case is a plain
        // settings change.
        if (!on && Current.StartWithWindows)
        {
            // The entry names the tray executable: while it stands, leaving the tray
            // for a window would have Windows running a copy that is not wanted.
            try { _startWithWindows.Disable(); }
            catch (Exception ex)
            {
                // Disable threw: tray mode is still turned off, but StartWithWindows stays on in
                // the settings. A failed save wins and is returned as NotSaved without the
                // exception text. Otherwise the caller gets Failed with the exception's message.
                SettingResult trayOffResult = Change(s => s with { TrayMode = false });
                return trayOffResult.Outcome is SettingOutcome.NotSaved ? trayOffResult : new SettingResult(SettingOutcome.Failed, ex.Message);
            }
            // The entry is gone, so both flags go off in one save and the settings never show
            // startup on without the tray.
            return Change(s => s with { TrayMode = false, StartWithWindows = false });
        }
        // Also reached with on == false when startup is already off. Turning tray mode on never
        // touches the entry.
        return Change(s => s with { TrayMode = on });
    }

    /// <summary>
    /// Whether the Windows-startup entry is wanted AND present: the setting on and
    /// the entry there.
    /// </summary>
    public bool StartWithWindowsOn => Current.StartWithWindows && _startWithWindows.IsEnabled();

    /// <summary>
    /// Start with Windows: asks for the entry, or removes it, and says so. Asked away from the
    /// tray, there is no entry to promise -- refused as invalid, never silently created.
    /// </summary>
    public SettingResult SetStartWithWindows(bool on)
    {
        AppSettings current = Current;
        // Turning startup on away from the tray is refused before any Windows call. Turning it off
        // is allowed in either mode.
        if (on && !current.TrayMode) return SettingResult.Invalid;
        // Unchanged only when both the saved flag and the real entry already match the request. If
        // they disagree, for example the flag is on but the entry is missing, the call goes on and
        // brings them back in line.
        if (current.StartWithWindows == on && _startWithWindows.IsEnabled() == on) return SettingResult.Unchanged;

        // Windows is asked first. If Enable or Disable throws, nothing is saved and the message
        // comes back as Failed.
        try { if (on) _startWithWindows.Enable(); else _startWithWindows.Disable(); }
        catch (Exception ex) { return new SettingResult(SettingOutcome.Failed, ex.Message); }

        // Change gives Unchanged when the flag already had this value. Here that means only the
        // entry needed correcting, so the result is turned into Saved.
        SettingResult result = Change(s => s with { StartWithWindows = on });
        return result.Outcome is SettingOutcome.Unchanged
            ? new SettingResult(SettingOutcome.Saved)   // settled already, by the asking
            : result;
    }

    /// <summary>
    /// Whether the standing Windows-startup entry launches a copy of the app other than this
    /// one.
    /// </summary>
    public bool StartupEntryMoved => _startWithWindows.PointsElsewhere();

    /// <summary>
    /// Points the standing Windows-startup entry at this copy, keeping the setting on -- and
    /// on being in the tray, the only place the entry can be kept.
    /// </summary>
    public SettingResult UpdateStartupEntry()
    {
        // With no entry pointing at another copy, there is nothing to repoint.
        if (!_startWithWindows.PointsElsewhere()) return SettingResult.Unchanged;

        string? original;
        // The value UpdatePath returns is what RestorePath gets back if the save below fails. A
        // null skips that restore.
        try { original = _startWithWindows.UpdatePath(); }
        catch (Exception ex) { return new SettingResult(SettingOutcome.Failed, ex.Message); }

        // Both flags are forced on, since the entry now stands for this copy and only tray mode
        // can keep it.
        SettingResult result = Change(s => s with { TrayMode = true, StartWithWindows = true });
        // Saved and Unchanged both report Saved, because the entry itself was rewritten either
        // way.
        if (result.Outcome is not SettingOutcome.NotSaved) return new SettingResult(SettingOutcome.Saved);

        // The new path is in the entry but the settings were not saved: put the old one back,
        // or the entry would name a copy in a setting that does not say so. If the
        // putting back also fails, say NotSaved with the cause.
        if (original is not null)
        {
            try { _startWithWindows.RestorePath(original); }
            catch (Exception ex) { return new SettingResult(SettingOutcome.NotSaved, ex.Message); }
        }
        // Restored, or nothing to restore: the caller sees Change's NotSaved with no error text.
        return result;
    }

    /// <summary>
    /// Boolean setters need no check because both values are options; Change alone decides Saved,
    /// NotSaved or Unchanged.
    /// </summary>
    public SettingResult SetAlertsEnabled(bool on) => Change(s => s with { AlertsEnabled = on });

    public SettingResult SetAlertUsualEnabled(bool on) => Change(s => s with { AlertUsualEnabled = on });

    public SettingResult SetAlertMemoryPercent(int percent)
    {
        // The bounds are inclusive: 50 and 100 pass, 49 and 101 are Invalid. The CPU threshold
        // below uses the same range.
        if (percent is < MinAlertPercent or > MaxAlertPercent) return SettingResult.Invalid;
        return Change(s => s with { AlertMemoryPercent = percent });
    }

    public SettingResult SetAlertCpuPercent(int percent)
    {
        if (percent is < MinAlertPercent or > MaxAlertPercent) return SettingResult.Invalid;
        return Change(s => s with { AlertCpuPercent = percent });
    }

    public SettingResult SetAlertSustainSeconds(int seconds)
    {
        // For example, 5 and 600 seconds pass, while 4 or 601 is Invalid.
        if (seconds is < MinSustainSeconds or > MaxSustainSeconds) return SettingResult.Invalid;
        return Change(s => s with { AlertSustainSeconds = seconds });
    }

    public SettingResult SetAlertAppSharePercent(int percent)
    {
        // App share has its own, narrower 25..90 range.
        if (percent is < MinAppSharePercent or > MaxAppSharePercent) return SettingResult.Invalid;
        return Change(s => s with { AlertAppSharePercent = percent });
    }

    /// <summary>
    /// A typed hotkey: Invalid when the text does not read as a combination
    /// (no modifier, more than one key, an unknown name) -- which is also what a user who
    /// deletes the field gets. Stored as the parsed combination's own text, so the settings
    /// file never holds a spelling the parser had to fix up.
    /// </summary>
    public SettingResult SetHotkey(string? text)
    {
        string? normal = HotkeyFormat.Normalize(text);
        // Since the stored text is the normalized form, retyping the same combination in another
        // spelling that normalizes to it comes out Unchanged.
        return normal is null ? SettingResult.Invalid : Change(s => s with { Hotkey = normal });
    }

    public SettingResult SetUpdateCheck(bool on) => Change(s => s with { UpdateCheck = on });

    /// <summary>
    /// A whole number read from the page's fields: in the current or the invariant number
    /// format, a trailing '%' or 's' tolerated, within min..max.
    /// </summary>
    public static bool TryParseWhole(string? text, int min, int max, out int value)
    {
        value = 0;
        // Trailing unit marks come off before parsing: " 75 % " becomes "75" and "30s" becomes
        // "30". TrimEnd removes the whole run, so "5%s" also reads as 5. A null reads as empty and
        // fails.
        string trimmed = (text ?? "").Trim().TrimEnd('%', 's', 'S').Trim();
        // The current culture is tried first, then the invariant one. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign but no group separators, so "1,000" fails
        // both.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out int n)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        {
            return false;
        }
        // Out-of-range input returns false and leaves value at 0, just like unreadable text.
        if (n < min || n > max) return false;
        value = n;
        return true;
    }

    /// <summary>Save the change if anything changes; the store gets only what will stand.</summary>
    private SettingResult Change(Func<AppSettings, AppSettings> change)
    {
        AppSettings current = Current;
        AppSettings updated = change(current);
        // Comparing the two records with == checks their fields, so a `with` that sets a field to
        // its present value gives Unchanged and no save.
        if (updated == current) return SettingResult.Unchanged;
        // The store's bool is the only signal here, so NotSaved from this path never carries error
        // text.
        return _save(updated) ? new SettingResult(SettingOutcome.Saved) : new SettingResult(SettingOutcome.NotSaved);
    }
}
