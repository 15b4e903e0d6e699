/*
 * Lists everything that launches at sign-in as page rows, each showing its source, publisher,
 * policy block, reverted state and memory impact. Each refresh reads the startup entries and the
 * turned-off records together on a pool thread, then syncs Rows by entry Id on the UI thread. A
 * version counter drops any result that finishes after a newer refresh has started. Refreshes come
 * from OnShown, from a ten-second timer while shown, and after any row action. Metrics snapshots
 * from the main view model replace the stored process groups at any time, but redraw impact text
 * only while the page is shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>The Startup page — everything that launches on its own when someone
/// signs in, whether or not it is allowed to.</summary>
/// <remarks>
/// <para>
/// It looks at startup from where a person sits. Hiding something here
/// keeps the program and only stops it launching: it is the answer "it still
/// starts", and turning it back on puts it exactly as we found it.
/// </para>
/// <para>Layered the way the page is (see StartupPage in Core). Enumerating the
/// whole startup estate walks the registry and reads every executable it names,
/// so it comes off the UI thread, and the version is checked before the work
/// result is used: a slower refresh never overwrites a newer one. The impact and
/// the hidden-but-still-running state of each entry come from the metrics
/// snapshot's process groups, which also refresh the page's impact text when
/// RAM moves, without re-reading the estate.</para>
/// </remarks>
public sealed class StartupViewModel : ObservableObject, IPage
{
    /// <summary>
    /// How often the page re-reads what is running and re-draws what things
    /// cost. Slow enough to be quiet, and the toggle also refreshes it by hand.
    /// </summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(10);

    private readonly MainViewModel _main;
    /// <summary>
    /// Maps each entry Id to its row, so a refresh updates an existing row instead of building a
    /// new one.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of entries that a row action on this page reverted. Each counts as reverted until a
    /// refresh sees that entry disabled again.
    /// </summary>
    private readonly HashSet<string> _revertedByToggle = new(StringComparer.Ordinal);
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _active;
    private bool _hasData;
    /// <summary>
    /// Bumped at the start of every refresh. A finished refresh applies its result only if this
    /// still holds its own number.
    /// </summary>
    private int _version;
    /// <summary>
    /// Process groups from the latest snapshot. They stay empty until a snapshot arrives or OnShown
    /// finds one.
    /// </summary>
    private IReadOnlyList<AppGroup> _groups = [];

    /// <summary>Creates the page.</summary>
    /// <param name="main">The window's view model; the page reads the snapshot's
    /// process groups and the hidden-copies set from it, never starting a walk.</param>
    public StartupViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        // A Background-priority dispatcher timer, so ticks run on the UI thread. It runs only
        // between OnShown and OnHidden.
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = RefreshEvery
        };
        // The tick starts a refresh without awaiting it. A failure in the listing is caught and
        // logged inside RefreshAsync.
        _timer.Tick += (_, _) => _ = RefreshAsync();

        // IsEmpty depends on Rows.Count, so any change to the collection must re-raise it.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        // This subscription is never removed, which keeps the groups current while the page is
        // hidden.
        main.SnapshotArrived += (_, s) => OnSnapshot(s);
    }

    /// <summary>The rows, ordered turning-on first then ours then Microsoft's;
    /// within a source, by name.</summary>
    public ObservableCollection<ItemRowViewModel> Rows { get; } = [];

    /// <summary>Whether anything has been read yet.</summary>
    public bool HasData
    {
        get => _hasData;
        private set
        {
            // Dependent properties are raised only when the value actually changes.
            if (!SetProperty(ref _hasData, value))
                return;

            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Whether the page is still waiting for the first refresh.</summary>
    public bool IsWaiting => !HasData;

    /// <summary>
    /// Whether nothing launches at all — genuinely, not by being hidden. The
    /// empty state is the warmest one to be shown.
    /// </summary>
    public bool IsEmpty => HasData && Rows.Count == 0;

    /// <summary>Starts refreshing; the page loaded itself again rather than being
    /// rebuilt, so the last rows stay on screen while the new ones are read.</summary>
    public void OnShown()
    {
        _active = true;

        // Measure against the latest snapshot so a re-shown page already knows
        // what is running before its own refresh has read the estate.
        var snapshot = _main.LatestSnapshot;
        // The snapshot is null until the first one arrives; in that case the groups from the last
        // stored snapshot stay.
        if (snapshot is not null)
            _groups = snapshot.Groups;

        _timer.Start();
        _ = RefreshAsync();
    }

    /// <inheritdoc />
    public void OnHidden()
    {
        _active = false;
        _timer.Stop();
    }

    private async Task RefreshAsync()
    {
        // A timer tick or a completed action that lands while the page is hidden does nothing.
        if (!_active)
            return;

        // For example, refresh A takes 1 and a later refresh B takes 2. If A finishes after B, its
        // 1 no longer equals 2, so A's result is dropped.
        var version = ++_version;
        var host = _main.Host;

        IReadOnlyList<StartupEntry> entries;
        IReadOnlyList<TurnedOffRecord> records;
        try
        {
            // Both the registry walk and the record read run on a pool thread. The await resumes
            // on the dispatcher, so Rows is only touched on the UI thread.
            (entries, records) = await Task.Run(() => (host.Startup.List(), host.Store.Peek()));
        }
        catch (Exception ex)
        {
            // On failure the previous rows and HasData are left as they were.
            AppLog.Error("Listing startup items failed", ex);
            return;
        }

        // A slower refresh must never overwrite a newer one.
        if (version != _version || !_active)
            return;

        var sid = host.Store.CurrentUserSid;
        // The set of record ids is built once per refresh and shared by every row's Decorate call.
        var ids = StartupPage.RecordIds(records);

        // Entries arrive in the page's display order. An entry new to the list gets a fresh row
        // wired to OnActionCompleted, and one already shown reuses its row.
        KeyedSync.Apply(Rows, _byKey, StartupPage.Order(entries),
            e => e.Id,
            e =>
            {
                var row = _main.CreateRow(new StartupSubject(e));
                row.ActionCompleted += OnActionCompleted;
                Decorate(row, e, ids, sid);
                return row;
            },
            (row, e) =>
            {
                // The subject is replaced only when the stored entry differs from the new one.
                // Decorate runs either way, because revert state and impact may have changed
                // without the entry changing.
                if (row.Subject is not StartupSubject s || s.Entry != e)
                    row.UpdateAsync(new StartupSubject(e));
                Decorate(row, e, ids, sid);
            });

        // This is set after the first successful sync even when there are no rows, which is what
        // turns IsEmpty true.
        HasData = true;
    }

    /// <summary>
    /// The entry's live state, drawn from the last reading. A turn-on's impact
    /// is what turning it back on would cost, and a hidden entry is drawn
    /// greyed (via the snapshot's hidden state).
    /// </summary>
    private void Decorate(
        ItemRowViewModel row,
        StartupEntry e,
        IReadOnlySet<string> recordIds,
        string? sid)
    {
        if (!e.Enabled)
        {
            // Turning it on is what "revert" means for us, and it puts the state
            // back exactly — so the gentler wording stays while a person
            // may still do that. Once someone has turned it back on themselves,
            // or something else has restored it, the point is made.
            _revertedByToggle.Remove(e.Id);
        }

        // A row is reverted if the page's rule says so from the entry and whether the current user
        // has a record for it, or if this page's toggle reverted it.
        row.IsReverted = StartupPage.IsReverted(e, StartupPage.HasRecord(e, recordIds, sid))
            || _revertedByToggle.Contains(e.Id);

        // Where it comes from, and who put it there. This is the whole of what
        // told people apart, so the box is never empty.
        row.LiveContext = Context(e);

        var copies = Copies;
        // Impact is measured from the stored groups and the helper-copy keys. Key then turns the
        // result's resource keys into text.
        row.ImpactText = StartupPage.ImpactText(
            StartupPage.Measure(e, _groups, copies), Key);
    }

    /// <summary>
    /// What it is and who put it there, for the description line. Shared with
    /// the Turned Off page so the two never word the same fact differently.
    /// The source is always given, because without it "Microsoft" has nothing
    /// to be weighed against.
    /// </summary>
    internal static string Context(StartupEntry e)
    {
        // It is always a person speaking to a person, so where it comes from is
        // what says whether the thing is theirs or Microsoft's.
        var parts = new List<string>(capacity: 3);
        // Publisher is optional, and a whitespace-only value is skipped.
        if (!string.IsNullOrWhiteSpace(e.Publisher))
            parts.Add(e.Publisher.Trim());

        // The source is always added, so Aggregate, which throws on an empty sequence, always has
        // at least one part.
        parts.Add(Key(StartupPage.SourceKey(e.Source)));

        if (e.BlockedByPolicy)
            parts.Add(Strings.Startup_BlockedByPolicy);

        // Parts are folded from the left. Publisher P, source S and a policy block B become
        // F(F(P,S),B); with the source alone, its text is returned unformatted.
        return parts.Aggregate((a, b) => Text.F(Strings.Row_DescriptionWithContext, a, b));
    }

    /// <summary>
    /// Falls back to the key itself when no resource exists for it.
    /// </summary>
    private static string Key(string key) => Text.Get(key) ?? key;

    /// <summary>What the last walk's impact calculation treated as a helper
    /// copy, straight from the host.</summary>
    private IReadOnlySet<string> Copies => _main.Host.HiddenCopies.LastKeys;

    /// <summary>Keeps the process groups current whether or not this page is
    /// showing; the impact text is re-drawn only while it is.</summary>
    private void OnSnapshot(MetricsSnapshot s)
    {
        _groups = s.Groups;

        // A hidden page skips the redraw; Decorate redraws impact on the next refresh.
        if (!_active)
            return;

        var copies = Copies;
        foreach (var row in Rows)
        {
            // Only the impact text is recomputed here. Revert state and context wait for the next
            // refresh.
            if (row.Subject is StartupSubject subject)
                row.ImpactText = StartupPage.ImpactText(StartupPage.Measure(subject.Entry, _groups, copies), Key);
        }
    }

    private void OnActionCompleted(object? sender, ActionResult r)
    {
        // Remember a successful revert even while the Startup page is off screen:
        // the row is rebuilt when next shown, and the wording is decided by then.
        if (sender is ItemRowViewModel { Subject: StartupSubject s } && StartupPage.IsReverted(r))
            _revertedByToggle.Add(s.Entry.Id);

        // Refreshes after every action, whether it succeeded or not. This does nothing while the
        // page is hidden.
        _ = RefreshAsync();
    }
}
