/*
 * Turns each metrics sample into zero or more warnings about the PC and the apps on it. Evaluate
 * runs the conditions in a fixed order: PC-wide memory, CPU, per-app share, far-above-usual, then
 * hidden browser copies. Between calls it keeps state: sustain start times, per-kind last-fire
 * times for the rate limit, and three maps of when each app was last named. Rearm and the dip
 * checks update those maps before any condition asks whether it may name an app. MarkNamed writes
 * all three maps at once, so an app named by one condition is held back by the others too.
 */
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FreeMyMemory.Core.Advisor;

/// <summary>The watched conditions. Memory pressure and CPU saturation describe the whole PC. The other conditions each
/// answer one more question: which app is hogging the memory, which app runs far above what it usually takes, and
/// whether hidden duplicate browser pages hold a lot of memory. Warnings that name an app carry its key so the window
/// they open can show it.</summary>
public sealed class AlertRules
{
    /// <summary>
    /// Kind tags carried by each Alert. MemoryKind and CpuKind are also the keys TryFire
    /// rate-limits by.
    /// </summary>
    public const string MemoryKind = "memory";
    public const string CpuKind = "cpu";
    public const string AppKind = "app";
    public const string HiddenCopiesKind = "hiddencopies";
    /// <summary>An app running well above what it usually takes while the PC is short on memory.</summary>
    public const string UsualKind = "usual";

    /// <summary>
    /// Keys handed to the text lookup. When a key has no wording, Message returns null and that
    /// alert is not raised at all.
    /// </summary>
    public const string MemoryTextKey = "Alert_Memory";
    public const string MemoryAppTextKey = "Alert_MemoryApp";
    public const string CpuTextKey = "Alert_Cpu";
    public const string AppTextKey = "Alert_App";
    public const string AppGrowingTextKey = "Alert_App_Growing";
    public const string HiddenCopiesTextKey = "Alert_HiddenCopies";
    public const string HiddenCopyTextKey = "Alert_HiddenCopy";
    public const string HiddenBrowsersTextKey = "Alert_HiddenBrowsers";
    public const string UsualTextKey = "Alert_Usual";
    public const string UsualGrowingTextKey = "Alert_Usual_Growing";

    /// <summary>An app has to be using this many times what it usually does to count as far above normal.</summary>
    public const double UsualTimes = 3;
    /// <summary>And it has to be at least this much more than usual besides.</summary>
    public const long UsualMinAboveBytes = 1024L * 1024 * 1024;
    /// <summary>A three-times high means little for a small app, so it has to be using at least this much.</summary>
    public const long UsualMinBytes = 3L * 1024 * 1024 * 1024 / 2;
    /// <summary>Being far over normal counts for nothing while the PC has memory to spare: the warning only fires once
    /// the memory load is at least this high.</summary>
    public const double UsualMinLoadPercent = 60;

    /// <summary>To be named, an app has to be using at least this share of all the memory there is — no matter how low
    /// the “is using a lot of memory” threshold is set above. Naming biases high on purpose: better to stay quiet than
    /// to pick out something that is not meaningfully hogging memory.</summary>
    public const double NameSharePercent = 15;

    /// <summary>
    /// These fixed sustain times apply to the usual-load and hidden-copies conditions. The other
    /// conditions use AlertSustainSeconds from the settings instead.
    /// </summary>
    public static readonly TimeSpan UsualSustain = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan HiddenSustain = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum gap between two firings of the same PC-wide kind, and between two namings of the
    /// same app.
    /// </summary>
    public static readonly TimeSpan RateLimit = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Until this long after launch, Evaluate returns nothing and keeps resetting every sustain
    /// timer.
    /// </summary>
    public static readonly TimeSpan StartupQuiet = TimeSpan.FromSeconds(30);

    /// <summary>A condition with a named culprit may stay over the threshold for a long time, so the same name may come
    /// again once this long has passed, even when it never dipped below the line.</summary>
    public static readonly TimeSpan NamedRefire = TimeSpan.FromMinutes(60);

    /// <summary>When a condition last named something, and whether it has since dipped below the line.</summary>
    private sealed class Named
    {
        /// <summary>
        /// Records the time of naming; DippedBelow starts false, so a refire needs NamedRefire
        /// unless a dip is seen later.
        /// </summary>
        public Named(DateTime at) => At = at;
        public DateTime At { get; }
        public bool DippedBelow { get; set; }
    }

    /// <summary>
    /// Start of the StartupQuiet window.
    /// </summary>
    private readonly DateTime _launchUtc;
    /// <summary>
    /// Returns the format string for a text key. Null or empty means no alert for that key.
    /// </summary>
    private readonly Func<string, string?> _text;
    private readonly Func<AppGroup, string> _displayName;
    private readonly Func<AppGroup, string?> _tip;
    /// <summary>
    /// Keyed by group key; an exception from it counts as not growing (see Grows).
    /// </summary>
    private readonly Func<string, bool> _growing;
    /// <summary>
    /// Any group with a member carrying this pid is left out of every ranking.
    /// </summary>
    private readonly int _ownPid;
    /// <summary>
    /// Keyed by executable name, not group key; an exception from it counts as no normal load (see
    /// Normal).
    /// </summary>
    private readonly Func<string, long?> _usual;

    // Volatile: Evaluate reads this from the background watcher thread while Settings may be replaced from another
    // thread, so the new reference is visible immediately.
    private volatile AppSettings _settings;
    /// <summary>
    /// Null while the condition is not holding; otherwise the time it was first seen holding
    /// without a break.
    /// </summary>
    private DateTime? _memorySince, _cpuSince;
    private DateTime? _hiddenSince;
    /// <summary>
    /// Set only when the hidden-copies warning fires, and replaced each time it fires again.
    /// </summary>
    private Named? _hiddenNamed;
    /// <summary>
    /// Last firing time per kind. Only MemoryKind and CpuKind pass through TryFire.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastFired = new(StringComparer.Ordinal);
    /// <summary>
    /// Per group key, when that app first stood over the app share threshold in the current
    /// unbroken run.
    /// </summary>
    private readonly Dictionary<string, DateTime> _appSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by group key. The PC-wide memory and app-share maps are cleaned by Rearm; the usual
    /// map is cleaned at the end of UsualAlerts.
    /// </summary>
    private readonly Dictionary<string, Named> _namedByMemory = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Named> _namedByApp = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Named> _namedByUsual = new(StringComparer.Ordinal);
    /// <summary>
    /// Per group key, when that app first stood above its usual line while memory was short.
    /// </summary>
    private readonly Dictionary<string, DateTime> _usualSince = new(StringComparer.Ordinal);

    /// <param name="ownPid">The Windows process id of this application, which is never ranked. Defaults to the current
    /// process.</param>
    /// <param name="tip">What to say against an app. Null contributes nothing.</param>
    /// <param name="growing">Whether an app's memory is growing right now. When it is, the warning says so.</param>
    /// <param name="usual">The normal load of an app by its executable name, where one is known.</param>
    public AlertRules(AppSettings settings, DateTime launchUtc, Func<string, string?> text,
                      Func<AppGroup, string>? displayName = null, int? ownPid = null,
                      Func<AppGroup, string?>? tip = null, Func<string, bool>? growing = null,
                      Func<string, long?>? usual = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings are clamped here and in the Settings setter, so Evaluate only ever sees clamped
        // values.
        _settings = settings.Clamped();
        _launchUtc = launchUtc;
        _text = text ?? throw new ArgumentNullException(nameof(text));
        // Default naming uses only the root process path and executable name.
        _displayName = displayName ?? (g => DisplayNames.Default.For(null, g.Root.Path, g.Root.ExeName));
        _ownPid = ownPid ?? Environment.ProcessId;
        _tip = tip ?? (_ => null);
        _growing = growing ?? (_ => false);
        _usual = usual ?? (_ => null);
    }

    /// <summary>The tip builder from a catalog: whatever the entry for an app’s root process says against it, or
    /// nothing when it says nothing.</summary>
    public static Func<AppGroup, string?> TipsFrom(Catalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // An executable not in the catalog yields null and so gives no tip.
        return g => catalog.FindProcess(g.Root.ExeName)?.MemoryTip;
    }

    /// <summary>Current thresholds and toggles. Clamped on the way in.</summary>
    public AppSettings Settings { get => _settings; set { ArgumentNullException.ThrowIfNull(value); _settings = value.Clamped(); } }

    /// <summary>The rules take effect only when their own toggle is on together with the tray mode.</summary>
    public static bool AreOn(AppSettings s) => s is not null && s.AlertsEnabled && s.TrayMode;

    /// <summary>Runs on the background watcher thread, right after each sample.</summary>
    /// <param name="hiddenCopies">Pages that are duplicates of an earlier one of the same browser, aggregated per
    /// browser — see <see cref="HiddenCopies"/>; computed elsewhere and passed in.</param>
    public IReadOnlyList<Alert> Evaluate(MetricsSnapshot snap, DateTime nowUtc, IReadOnlyList<BrowserCopies>? hiddenCopies = null)
    {
        ArgumentNullException.ThrowIfNull(snap);
        var s = _settings;
        if (!AreOn(s) || nowUtc - _launchUtc < StartupQuiet)
        {
            // Only the sustain timers are reset here. _lastFired and the named maps persist, so
            // the rate limits still apply once the rules come back on.
            _memorySince = _cpuSince = _hiddenSince = null;
            _appSince.Clear();
            _usualSince.Clear();
            return Array.Empty<Alert>();
        }

        // Snapshot the volatile field once, so every threshold in this pass comes from the same
        // settings object.
        var alerts = new List<Alert>(1);
        var sys = snap.System;
        var sustain = TimeSpan.FromSeconds(s.AlertSustainSeconds);

        // Share of all memory, e.g. 2 GiB private out of 16 GiB gives 12.5. It is only called on
        // groups from hogs, which is empty when TotalBytes is zero or less, so no division by zero
        // occurs.
        double Share(AppGroup g) => (double)g.TotalPrivateBytes / sys.TotalBytes * 100.0;

        // Only apps with windows are ranked, and this application's own process is left out by its process id.
        var hogs = sys.TotalBytes <= 0 ? new List<AppGroup>()
            : snap.Groups.Where(g => g.TotalWindows > 0 && !g.Members.Any(m => m.Id.Pid == _ownPid)).ToList();

        // A condition that went away clears the name it gave, so the one that comes back can name again — see NamedRefire.
        Rearm(_namedByMemory, hogs, g => Share(g), NameSharePercent);
        // Rearm runs before any condition fires, so an app that exited or dropped below in this
        // sample can already be named again if MayName allows.
        Rearm(_namedByApp, hogs, g => Share(g), s.AlertAppSharePercent);

        // A zero or negative total reads as 0 percent, which never meets a positive threshold.
        var memoryPct = sys.TotalBytes > 0 ? (double)sys.UsedBytes / sys.TotalBytes * 100.0 : 0;
        string? overallNamed = null; // what the PC-wide warning named, so an app named below is not also singled out.
        // TryFire is only reached once the condition is sustained. It records the firing time even
        // if no wording is found later, so the rate limit is used up either way.
        if (Sustained(ref _memorySince, memoryPct >= s.AlertMemoryPercent, nowUtc, sustain) && TryFire(MemoryKind, nowUtc))
        {
            var percent = HomeText.MemoryPercent(sys);
            var worst = hogs.MaxBy(g => g.TotalPrivateBytes);
            string[] memoryArgs;
            // memoryArgs is assigned inside the condition only when the earlier tests pass. If
            // naming is refused, the else branch assigns it again with the percent alone.
            if (worst is not null && Share(worst) >= NameSharePercent && MayName(_namedByMemory, worst.Key, nowUtc) &&
                Message(MemoryAppTextKey, memoryArgs = Args(percent, _displayName(worst),
                    Format.Bytes(worst.TotalPrivateBytes))) is { } namedText)
            {
                alerts.Add(new Alert(MemoryKind, namedText, worst.Key, memoryArgs, Tip(worst)));
                // Naming here holds the app back from the per-app and usual warnings too.
                MarkNamed(worst.Key, nowUtc);
                // Remembered so the per-app loop below skips this app in the same pass.
                overallNamed = worst.Key;
            }
            else if (Message(MemoryTextKey, memoryArgs = Args(percent)) is { } text)
            {
                alerts.Add(new Alert(MemoryKind, text, Args: memoryArgs));
            }
        }

        // NaN or infinite readings are treated as 0, so they neither start nor sustain the CPU
        // timer.
        var cpu = double.IsFinite(sys.CpuPercent) ? sys.CpuPercent : 0;
        if (Sustained(ref _cpuSince, cpu >= s.AlertCpuPercent, nowUtc, sustain) && TryFire(CpuKind, nowUtc))
        {
            // The message gets the formatted percent and the sustain length in seconds.
            var args = Args(Format.Percent(cpu), s.AlertSustainSeconds);
            if (Message(CpuTextKey, args) is { } text) alerts.Add(new Alert(CpuKind, text, Args: args));
        }

        // Each app gets its own sustain timer, so several hogs can warn independently. An app already named by the
        // PC-wide warning in this same pass is not repeated: the warning already said what to do.
        var over = new HashSet<string>(StringComparer.Ordinal);
        foreach (var g in hogs)
        {
            // An app below the line is not added to over, so its timer is removed after the loop.
            if (Share(g) < s.AlertAppSharePercent) continue;
            over.Add(g.Key);
            // The first sample over the line starts the timer, so a sustain of zero fires on that
            // same sample.
            if (!_appSince.TryGetValue(g.Key, out var since)) { _appSince[g.Key] = since = nowUtc; }
            if (nowUtc - since < sustain) continue;
            // The timer keeps running, so the app may still warn on a later pass when the PC-wide
            // warning names someone else or stays quiet.
            if (g.Key == overallNamed) continue;
            if (!MayName(_namedByApp, g.Key, nowUtc)) continue;
            var args = Args(_displayName(g), Format.Bytes(g.TotalPrivateBytes));
            // When the app is growing, the growing wording is used where there is one. The share above still decides
            // whether an app is named at all.
            if (Grows(g.Key) && Message(AppGrowingTextKey, args) is { } grown)
                alerts.Add(new Alert(AppKind, grown, g.Key, args, Tip(g), StillGrowing: true));
            else if (Message(AppTextKey, args) is { } text)
                alerts.Add(new Alert(AppKind, text, g.Key, args, Tip(g)));
            else continue;
            // Only reached after an alert was added.
            MarkNamed(g.Key, nowUtc);
        }
        // Dropping an app that left the list or fell below the line resets its sustain timer.
        foreach (var gone in _appSince.Keys.Where(k => !over.Contains(k)).ToList()) _appSince.Remove(gone);

        // Apps far above their usual load, counted only while memory is short.
        UsualAlerts(hogs, s, memoryPct >= UsualMinLoadPercent, nowUtc, alerts);

        // A null list means no hidden copies. It still runs, so an earlier hidden-copies timer
        // gets reset.
        var hidden = HiddenCopiesAlert(sys, hiddenCopies ?? Array.Empty<BrowserCopies>(), nowUtc);
        if (hidden is not null) alerts.Add(hidden);

        // Pruning runs at the end of every pass that got past the quiet check.
        Prune(nowUtc);
        return alerts;
    }

    #region An app running above what it usually does

    /// <summary>The point above which an app counts as running well above what it usually does: three times its normal
    /// load, and at least a gigabyte more as well — see <see cref="UsualMinAboveBytes"/>. Null when there is no normal
    /// load above zero.</summary>
    public static long? UsualLine(long? normal)
    {
        // A missing, zero or negative normal load has no line, so that app is never checked
        // against its usual load.
        if (normal is not { } n || n <= 0) return null;
        // The product is capped at half of long.MaxValue before the cast, so a huge normal load
        // cannot overflow.
        var threeTimes = (long)Math.Min(UsualTimes * n, long.MaxValue / 2);
        // Worked example: a normal load of 400 MiB gives 1200 MiB for three times, and 1424 MiB
        // for a gigabyte more. The 1536 MiB floor is higher than both, so the line is 1536 MiB.
        // With a 1 GiB normal load, the line is 3 GiB.
        var amount = Math.Max(n + UsualMinAboveBytes, UsualMinBytes);
        return Math.Max(threeTimes, amount);
    }

    /// <summary>Its normal load, where one is known. A lookup that throws counts as none at all.</summary>
    private long? Normal(AppGroup g)
    {
        // A failing lookup skips only this app; the other apps are still checked.
        try { return _usual(g.Root.ExeName); } catch (Exception) { return null; }
    }

    /// <summary>Warns when an app uses far more than it usually does while the PC is short on memory, by the same rules
    /// the others follow — sustained, rate-limited — with a sustain timer per app.</summary>
    private void UsualAlerts(List<AppGroup> groups, AppSettings s, bool memoryShort, DateTime nowUtc,
                             List<Alert> alerts)
    {
        var above = new HashSet<string>(StringComparer.Ordinal);
        // Lines by group key, kept even when memory is not short, so the dip check at the end can
        // compare against them.
        var usual = new Dictionary<string, long>(StringComparer.Ordinal);
        // With the toggle off, nothing is added to above or usual. Every sustain timer is dropped,
        // and every named app still running is marked as dipped.
        if (s.AlertUsualEnabled)
            foreach (var g in groups)
            {
                if (Normal(g) is not { } normal || UsualLine(normal) is not { } line) continue;
                usual[g.Key] = line;
                // Going above what is usual counts for nothing while the PC has memory to spare.
                if (!memoryShort || g.TotalPrivateBytes < line) continue;
                above.Add(g.Key);
                if (!_usualSince.TryGetValue(g.Key, out var since)) _usualSince[g.Key] = since = nowUtc;
                // The fixed UsualSustain applies here, not the settings sustain time.
                if (nowUtc - since < UsualSustain || !MayName(_namedByUsual, g.Key, nowUtc)) continue;

                // The third argument is the rounded ratio, e.g. 4.5 GiB used against a 1.5 GiB
                // normal gives 3.
                var args = Args(_displayName(g), Format.Bytes(g.TotalPrivateBytes),
                                Math.Round((double)g.TotalPrivateBytes / normal), Format.Bytes(normal));
                if (Grows(g.Key) && Message(UsualGrowingTextKey, args) is { } grown)
                    alerts.Add(new Alert(UsualKind, grown, g.Key, args, Tip(g), StillGrowing: true));
                else if (Message(UsualTextKey, args) is { } text)
                    alerts.Add(new Alert(UsualKind, text, g.Key, args, Tip(g)));
                else continue;
                // Only reached after an alert was added.
                MarkNamed(g.Key, nowUtc);
            }
        // Dropping an app that recovered or left resets its sustain timer.
        foreach (var gone in _usualSince.Keys.Where(k => !above.Contains(k)).ToList()) _usualSince.Remove(gone);
        // A named app that exited loses its standing; one that is back under its line has dipped below.
        if (_namedByUsual.Count == 0) return;
        // TryAdd keeps the first group for a key if the list ever holds the same key twice.
        var byKey = new Dictionary<string, AppGroup>(StringComparer.Ordinal);
        foreach (var g in groups) byKey.TryAdd(g.Key, g);
        foreach (var (key, named) in _namedByUsual.ToList())
        {
            // An app missing from the groups loses its naming record, so it counts as never named
            // if it returns.
            if (!byKey.TryGetValue(key, out var g)) { _namedByUsual.Remove(key); continue; }   // it exited
            // An app with no known line counts as dipped as well as one below its line.
            if (!usual.TryGetValue(key, out var line) || g.TotalPrivateBytes < line)
                named.DippedBelow = true;
        }
    }

    #endregion
    #region Hidden copies of a browser page

    /// <summary>The hidden copies as one warning about the whole lot, or none. The total has to stand over the threshold
    /// for <see cref="HiddenSustain"/>, and once it has been named it is not named again until the rate limit is up and
    /// it has either fallen under half the threshold or <see cref="NamedRefire"/> has passed.</summary>
    private Alert? HiddenCopiesAlert(SystemMetrics sys, IReadOnlyList<BrowserCopies> copies, DateTime nowUtc)
    {
        // The threshold comes from HiddenCopies and depends on the PC's total memory.
        var total = copies.Sum(c => c.Bytes);
        var bar = HiddenCopies.Threshold(sys.TotalBytes, HiddenCopies.AlertBytes, HiddenCopies.AlertPercent);

        // Falling under half the bar counts as having gone away.
        if (_hiddenNamed is { } held && total < bar / 2) held.DippedBelow = true;

        // Requiring a positive total keeps a bar of zero from firing when there are no copies.
        var over = total > 0 && total >= bar;
        if (!Sustained(ref _hiddenSince, over, nowUtc, HiddenSustain)) return null;
        // Same condition, but one that already had its say: it does not get it again until it has either gone and come
        // back or the refire time is up — and never within the rate limit.
        if (_hiddenNamed is { } named && (nowUtc - named.At < RateLimit || !named.DippedBelow && nowUtc - named.At < NamedRefire)) return null;

        var pages = copies.Sum(c => c.Count);
        // More than one browser gets the browsers wording. With one browser, it is one page or
        // several. Copies cannot be empty here, because the total is positive.
        var key = copies.Count > 1 ? HiddenBrowsersTextKey
                : pages == 1       ? HiddenCopyTextKey
                                   : HiddenCopiesTextKey;
        // The browser name is given only for a single browser; otherwise it is empty and the count
        // of browsers says the rest.
        var args = Args(copies.Count == 1 ? copies[0].Browser : "", Format.Bytes(total), pages, copies.Count);
        if (Message(key, args) is not { } text) return null;
        // A fresh record starts undipped, so the next firing needs a drop under half the bar or
        // NamedRefire.
        _hiddenNamed = new Named(nowUtc);
        return new Alert(HiddenCopiesKind, text, Args: args);
    }

    #endregion
    #region Helpers

    /// <summary>True once the condition has held without a break for the whole sustain time; a break resets the
    /// timer.</summary>
    private static bool Sustained(ref DateTime? since, bool now, DateTime nowUtc, TimeSpan sustain)
    {
        // Example with a 30-second sustain: held at 10:00:00 and at 10:00:20 gives false, still 20
        // seconds short. Held again at 10:00:30 gives true. Any false sample in between would
        // clear the start time and begin again.
        if (!now) { since = null; return false; }
        return nowUtc - (since ??= nowUtc) >= sustain;
    }

    private bool TryFire(string key, DateTime nowUtc)
    {
        // A kind fires when it has never fired or its last firing is at least RateLimit old.
        // Firing stamps the current time.
        if (_lastFired.TryGetValue(key, out var last) && nowUtc - last < RateLimit) return false;
        _lastFired[key] = nowUtc;
        return true;
    }

    /// <summary>Nothing is removed until there is enough to be worth the pass — a handful of stale entries is not a
    /// leak, and this runs on the watcher every sample.</summary>
    private void Prune(DateTime nowUtc)
    {
        // An entry at least RateLimit old no longer blocks TryFire, so removing it changes no
        // outcome.
        if (_lastFired.Count < 64) return;
        foreach (var key in _lastFired.Where(kv => nowUtc - kv.Value >= RateLimit).Select(kv => kv.Key).ToList())
            _lastFired.Remove(key);
    }

    /// <summary>An app may be named when it was never named, or once <see cref="RateLimit"/> has passed since its last
    /// naming and it has either dipped below the line or <see cref="NamedRefire"/> has passed.</summary>
    private static bool MayName(Dictionary<string, Named> named, string key, DateTime nowUtc) =>
        !named.TryGetValue(key, out var entry) || nowUtc - entry.At >= RateLimit && (entry.DippedBelow || nowUtc - entry.At >= NamedRefire);

    private void MarkNamed(string key, DateTime nowUtc)
    {
        // A fresh record in all three maps resets DippedBelow, so the app is held back by every
        // condition that could name it.
        _namedByMemory[key] = new Named(nowUtc);
        _namedByApp[key] = new Named(nowUtc);
        _namedByUsual[key] = new Named(nowUtc);
    }

    /// <summary>Drops who a condition had named once that app has left the list, and marks it as having dipped once it
    /// is below the line.</summary>
    private static void Rearm(Dictionary<string, Named> named, List<AppGroup> groups,
                              Func<AppGroup, double> share, double threshold)
    {
        // Entries only ever come from MarkNamed, so an empty map needs no pass.
        if (named.Count == 0) return;
        var byKey = new Dictionary<string, AppGroup>(StringComparer.Ordinal);
        foreach (var g in groups) byKey.TryAdd(g.Key, g);
        foreach (var (key, entry) in named.ToList())
        {
            if (!byKey.TryGetValue(key, out var g)) { named.Remove(key); continue; }   // it exited
            // Once set, the dip flag stays until the app is named again and gets a fresh record.
            if (share(g) < threshold) entry.DippedBelow = true;
        }
    }

    /// <summary>
    /// A tip that is only whitespace is dropped.
    /// </summary>
    private string? Tip(AppGroup g) => _tip(g)?.Trim() is { Length: > 0 } tip ? tip : null;
    private bool Grows(string key)
    {
        // A failing check falls back to the plain wording rather than losing the alert.
        try { return _growing(key); } catch (Exception) { return false; }
    }

    /// <summary>
    /// Values are formatted in the current culture, and a null value becomes an empty string.
    /// </summary>
    private static string[] Args(params object[] values) =>
        values.Select(v => Convert.ToString(v, CultureInfo.CurrentCulture) ?? "").ToArray();

    /// <summary>The wording in the language in use right now, or null when none is known — in which case no alert is
    /// raised.</summary>
    private string? Message(string key, string[] args) =>
        _text(key) is { Length: > 0 } format
            ? string.Format(CultureInfo.CurrentCulture, format, args)
            : null;

    #endregion
}
