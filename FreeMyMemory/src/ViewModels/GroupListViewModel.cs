/*
 * Turns metrics snapshots into the grouped program list and keeps a stable row object per group.
 * OnSnapshot stores each snapshot and, while the list is active, ApplyAsync builds the listing on
 * the thread pool: labels, hidden copies and, for the windowed list, in-use and busy-unused chips.
 * The result is merged into Rows by group key, creating a GroupRowViewModel for a new group or
 * calling Update on an existing one. Query edits, activation and the lifting of a hold reapply
 * with force, so they ignore the hold; plain snapshots honour it. Each group row decides whether
 * to re-rate or just refresh, and syncs its member rows the same keyed way while expanded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// One list of programs, driven by the query (search and sort): it keeps the live query and
/// re-derives <see cref="Rows"/> from the latest snapshot whenever that query moves — a sort
/// click, a keystroke, or the next snapshot. Each group's rows live in a <c>GroupRowViewModel</c>.
/// <para>
/// While positions are held (<see cref="HoldPositions"/>), an incoming snapshot is still applied
/// to the rows, but the list is held back; when the hold lifts, the newest snapshot is applied again.
/// </para>
/// </summary>
public sealed class GroupListViewModel : ObservableObject, IHoverHold
{
    private readonly MainViewModel _main;
    private readonly bool _windowed;
    /// <summary>
    /// The newest snapshot this list has seen. It is kept even while the list is inactive, so
    /// activation or a query change can rebuild from it.
    /// </summary>
    private MetricsSnapshot? _last;
    private bool _hold;                         // positions are held right now
    private bool _active;                       // the list is being looked at
    private bool _hasData;
    private bool _heldBack;                     // the last listing was applied while held
    /// <summary>
    /// Bumped by every ApplyAsync. A run whose number is no longer current when its listing
    /// finishes leaves Rows alone.
    /// </summary>
    private int _version;                       // guards against out-of-order rebuilds
    /// <summary>
    /// Group key to row, so the merge can find and update the existing row for a key instead of
    /// making a new one.
    /// </summary>
    private readonly Dictionary<string, GroupRowViewModel> _byKey = new(StringComparer.Ordinal);
    private GroupQuery _query = GroupQuery.Default;
    private string _search = "";

    /// <summary>The programs currently <em>in</em> this list (honouring the query) — the collection to bind to.</summary>
    public ObservableCollection<GroupRowViewModel> Rows { get; } = [];

    public GroupListViewModel(MainViewModel main, bool windowed)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _windowed = windowed;
        // A sort goes through the Query setter, which refreshes the headers and reapplies with
        // force.
        SortCommand = new RelayCommand<GroupSortColumn>(c => Query = _query.SortBy(c));
        // IsEmpty depends on Rows.Count, so every add or remove must re-notify it.
        Rows.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
        };
    }

    /// <summary>False until the first snapshot has produced rows.</summary>
    public bool HasData
    {
        get => _hasData;
        private set
        {
            // Only a real change notifies. The first applied listing turns IsWaiting off and may
            // turn IsEmpty on.
            if (!SetProperty(ref _hasData, value))
                return;
            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>No snapshot has been applied yet.</summary>
    public bool IsWaiting => !HasData;

    /// <summary>
    /// The query leaves nothing — a snapshot is in but no group made the list.
    /// IsWaiting and IsEmpty are never both true.
    /// </summary>
    public bool IsEmpty => HasData && Rows.Count == 0;

    /// <summary>The search box's text — filters the list.</summary>
    public string Search
    {
        get => _search;
        set
        {
            // Null is stored as "". Retyping the same text stops here and causes no rebuild.
            if (!SetProperty(ref _search, value ?? ""))
                return;
            // The search is folded into a copy of the query, so the Query setter does the rebuild.
            // A copy equal to the current query stops at SetProperty.
            Query = _query with { Search = _search };
        }
    }

    /// <summary>The query the <see cref="Rows"/> are sorted and filtered by.</summary>
    public GroupQuery Query
    {
        get => _query;
        private set
        {
            if (!SetProperty(ref _query, value))
                return;
            OnPropertyChanged(nameof(NameHeader));
            OnPropertyChanged(nameof(MemoryHeader));
            OnPropertyChanged(nameof(CpuHeader));
            OnPropertyChanged(nameof(DiskHeader));
            OnPropertyChanged(nameof(GpuHeader));
            // Reapply forces, so a query change reaches Rows even while positions are held.
            Reapply();
        }
    }

    /// <summary>A column header's click, with the column as the argument.</summary>
    public IRelayCommand<GroupSortColumn> SortCommand { get; }

    /// <summary>"Name", with the sort arrow when it's the column being sorted on.</summary>
    public string NameHeader => Header(Strings.Column_Name, GroupSortColumn.Name);

    /// <summary>"Memory" — see <see cref="NameHeader"/>.</summary>
    public string MemoryHeader => Header(Strings.Column_Memory, GroupSortColumn.Memory);

    /// <summary>"CPU" — see <see cref="NameHeader"/>.</summary>
    public string CpuHeader => Header(Strings.Column_Cpu, GroupSortColumn.Cpu);

    /// <summary>"Disk" — see <see cref="NameHeader"/>.</summary>
    public string DiskHeader => Header(Strings.Column_Disk, GroupSortColumn.Disk);

    /// <summary>"GPU" — see <see cref="NameHeader"/>.</summary>
    public string GpuHeader => Header(Strings.Column_Gpu, GroupSortColumn.Gpu);

    /// <summary>
    /// A header's words, with the arrow for the query's direction on the sorted column.
    /// </summary>
    private string Header(string label, GroupSortColumn column) =>
        _query.Sort == column
            ? label + (_query.Descending ? Strings.Sort_Descending : Strings.Sort_Ascending)
            : label;

    /// <summary>
    /// <b>Hold this list's positions right now?</b> While it holds, snapshots are still applied
    /// to the rows, but <see cref="Rows"/> is held back. When the hold lifts after a held-back
    /// listing, the newest snapshot is applied. A sort or a search edit is never held.
    /// </summary>
    public bool HoldPositions
    {
        set
        {
            // Setting the same value does nothing, so a repeated hold request can't trigger a
            // rebuild.
            if (_hold == value)
                return;
            _hold = value;
            // Only a release after a held-back listing rebuilds; otherwise Rows already match the
            // latest data.
            if (!value && _heldBack)
                Reapply();
        }
    }

    /// <summary>
    /// Is this list being looked at right now? When true, snapshots rebuild <see cref="Rows"/>.
    /// When false, snapshots are only kept for later. Going active applies the newest kept;
    /// going inactive clears any hold.
    /// </summary>
    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value)
                return;
            _active = value;
            // Going inactive just drops the hold. Any later activation reapplies with force
            // anyway, so the hold would be ignored then.
            if (value)
                Reapply();
            else
                _hold = false;
        }
    }

    /// <summary>A fresh snapshot: keep it; apply it now if the list is active.</summary>
    public void OnSnapshot(MetricsSnapshot snapshot)
    {
        // Stored whether or not the list is active. The apply is not forced, so a current hold is
        // honoured.
        _last = snapshot;
        if (_active)
            _ = ApplyAsync(snapshot, force: false);
    }

    /// <summary>The query changed or the list became active: rebuild from the newest data, if any.</summary>
    private void Reapply()
    {
        // Uses the main view model's latest snapshot when this list has none of its own. With no
        // data at all, or while inactive, nothing happens.
        var snapshot = _last ?? _main.LatestSnapshot;
        if (snapshot is not null && _active)
            _ = ApplyAsync(snapshot, force: true);
    }

    /// <remarks>
    /// The listing runs on the thread pool; out-of-order results are dropped by the version counter.
    /// </remarks>
    private async Task ApplyAsync(MetricsSnapshot snapshot, bool force)
    {
        // Adopting the snapshot here also covers the case where it came from the main view model
        // through Reapply.
        _last = snapshot;
        // The version, query and host lookups are read on the calling thread. The background work
        // then sees one fixed query even if the user keeps typing.
        var version = ++_version;
        var query = _query;
        var windowed = _windowed;
        var host = _main.Host;
        var catalog = host.Catalog;
        var commandLineOf = host.CommandLineOf;
        IReadOnlyList<ListedGroup> listed;
        try
        {
            listed = await Task.Run(() =>
            {
                // A hidden copy's group is labelled by its copy.
                var copies = host.HiddenCopies
                    .Evaluate(snapshot)
                    .ToDictionary(c => c.Group.Key, StringComparer.Ordinal);
                // Only the windowed list shows live context; the background list passes null.
                Func<AppGroup, string>? liveContext = windowed
                    ? g => ProcessDescriber.LiveContext(g, commandLineOf)    // process names — only in the windowed list
                    : null;
                // A group that has a hidden copy is labelled from the copy; others from the
                // catalog. A missing text resource falls back to its key.
                var groups = GroupList.Select(
                    snapshot.Groups, windowed, query,
                    g => copies.TryGetValue(g.Key, out var copy) ? CopyLabel(copy) : GroupList.Label(g, catalog, DisplayNames.Default),
                    liveContext,
                    copies,
                    snapshot.TakenUtc,
                    host.DisplayZone,
                    key => Text.Get(key) ?? key);
                // The console hosts, looked up in one pass for every group.
                var byPid = ConsoleHosts.ByPid(snapshot.Processes.Count > 0
                    ? snapshot.Processes : snapshot.Groups.SelectMany(g => g.Members));
                return groups.Select(l =>
                {
                    // Copies and background rows pass through unchanged; only windowed, non-copy
                    // groups are rated for the two chips.
                    if (l.Copy is not null || !windowed)
                        return l;
                    var rated = host.ItemRater.Rate(l.Group);
                    var console = ConsoleHosts.FindHost(l.Group, byPid);
                    return l with
                    {
                        InUse = InUseChip.Reason(l.Group, rated, console, host.InUse, snapshot.TakenUtc),
                        BusyUnused = InUseChip.BusyUnused(l.Group, rated, console, host.InUse, snapshot.TakenUtc),
                    };
                }).ToList();
            });
        }
        catch (Exception ex)
        {
            // On failure Rows and HasData stay as they were, and nothing retries until the next
            // snapshot or query change.
            AppLog.Error("Listing groups failed", ex);
            return;
        }
        if (version != _version)
            return;                             // superseded

        // A forced apply ignores the hold. _heldBack records whether this listing was held, so
        // lifting the hold knows whether to reapply; a forced apply clears it.
        var hold = _hold && !force;
        _heldBack = hold;
        // Merges the listing into Rows by group key: a new group gets a row, an existing row is
        // updated with the hold flag.
        KeyedSync.Apply(
            Rows, _byKey, listed,
            l => l.Group.Key,
            l => new GroupRowViewModel(_main, l, background: !windowed),
            (row, l) => row.Update(l, hold),
            hold);
        // Set after any successful apply, even an empty listing, which then shows as IsEmpty
        // rather than IsWaiting.
        HasData = true;
    }

    private static GroupLabel CopyLabel(HiddenCopy c)
    {
        // A copy's label comes from the same subject SubjectFor builds for copy rows, using its
        // default name and fixed description.
        var subject = new HiddenCopySubject(c, IsBackground: false);
        return new GroupLabel(subject.DefaultName, subject.FixedDescription);
    }
}

/// <summary>
/// A parent tree row over one group: the standard <c>ItemRowViewModel</c> (name, icon, figures,
/// chips) plus — when the group has more than one member — an expander that shows the group's
/// members underneath, each of them a row of its own.
/// </summary>
public sealed class GroupRowViewModel : ObservableObject
{
    /// <summary>
    /// The longest a row's rating may stand. Update re-rates once this much time has passed, even
    /// if nothing else moved.
    /// </summary>
    private static readonly TimeSpan RerateEvery = TimeSpan.FromSeconds(5);

    private readonly MainViewModel _main;
    private readonly bool _background;
    private ListedGroup _listed;
    /// <summary>
    /// When the row was last fully rated; compared against RerateEvery in Update.
    /// </summary>
    private DateTime _ratedUtc;
    private bool _isExpanded;
    /// <summary>
    /// Member rows by process-subject key. It is emptied together with Members whenever the row
    /// collapses.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _membersByKey = new(StringComparer.Ordinal);

    /// <summary>The expanded member rows, in the group's member order — empty while collapsed.</summary>
    public ObservableCollection<ItemRowViewModel> Members { get; } = [];

    public GroupRowViewModel(MainViewModel main, ListedGroup listed, bool background)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _listed = listed ?? throw new ArgumentNullException(nameof(listed));
        _background = background;
        _ratedUtc = DateTime.UtcNow;            // the row's first rating happens now
        Row = main.CreateRow(SubjectFor(listed, background));
        Row.ShowLiveColumns = true;                          // statistics columns on
        Row.LiveContext = listed.LiveContext;
        // The windowed list (background false) shows only the in-use chip.
        Row.InUseChipOnly = !background;
        Row.IsInUse = InUseOf(listed);
        Row.IsBusyUnused = listed.Copy is null && listed.BusyUnused;  // copies never carry the chip
        // CanExecute is CanExpand. Update re-queries it whenever expandability flips.
        ToggleExpandCommand = new RelayCommand(
            () => IsExpanded = !IsExpanded,
            () => CanExpand);
    }

    /// <summary>The row's stable identity across sorts and re-ratings.</summary>
    public string Key => _listed.Group.Key;

    /// <summary>The group's own row.</summary>
    public ItemRowViewModel Row { get; }

    public override string ToString() => Row.Name;

    /// <summary>The group — what the shared task options act on.</summary>
    public AppGroup Group => _listed.Group;

    /// <summary>There's more than one member to expand to — only then does the row carry an expander.</summary>
    public bool CanExpand => _listed.Group.Members.Count > 1 && _listed.Copy is null;

    /// <summary>The expander's glyph: expand while collapsed, collapse while expanded, or the single-member glyph.</summary>
    public string ExpandGlyph => CanExpand
        ? (IsExpanded ? Strings.Group_Collapse : Strings.Group_Expand)
        : Strings.Group_Single;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The value is ANDed with CanExpand, so expanding a row that can't expand stores
            // false. If the row was already collapsed, nothing is raised.
            if (!SetProperty(ref _isExpanded, value && CanExpand))
                return;
            OnPropertyChanged(nameof(ExpandGlyph));
            if (_isExpanded)
                SyncMembers(rerate: true, hold: false);  // opening: freshly rated members
            else
            {
                Members.Clear();                    // closing: nothing to keep while hidden
                _membersByKey.Clear();
            }
        }
    }

    public IRelayCommand ToggleExpandCommand { get; }

    /// <summary>The fresh listing: update the row and, while expanded, the members with it.</summary>
    /// <remarks>
    /// The row is re-rated when the group's root or window count changes, when it speaks for a
    /// different kind of subject, when a copy's closability moves, or when the last rating is
    /// older than <see cref="RerateEvery"/>; otherwise only its figures are refreshed.
    /// </remarks>
    public void Update(ListedGroup listed, bool hold)
    {
        ArgumentNullException.ThrowIfNull(listed);
        // The old group and old CanExpand must be captured before _listed is replaced, since
        // CanExpand reads _listed.
        var old = _listed.Group;
        var couldExpand = CanExpand;
        _listed = listed;
        var group = listed.Group;
        var now = DateTime.UtcNow;
        // The row's current subject tells whether it spoke for a hidden copy until now.
        var copySource = Row.Subject as HiddenCopySubject;
        var copy = copySource?.Copy;
        // For example, a row rated 4 seconds ago with the same root, window count and copy status
        // only refreshes; at 5 seconds it re-rates. Two missing copies compare equal on Closable.
        var rerate = old.Root.Id != group.Root.Id
            || old.TotalWindows != group.TotalWindows
            || now - _ratedUtc >= RerateEvery
            || (copy is null) != (listed.Copy is null)
            || copy?.Closable != listed.Copy?.Closable;
        var subject = SubjectFor(listed, _background);
        if (rerate)
        {
            _ratedUtc = now;
            // Update doesn't wait on the new rating; the row carries its previous one until the
            // rating arrives.
            Row.UpdateAsync(subject);               // fresh rating beside the latest metrics
        }
        else
            Row.Refresh(subject);
        Row.LiveContext = listed.LiveContext;
        Row.IsInUse = InUseOf(listed);
        Row.IsBusyUnused = listed.Copy is null && listed.BusyUnused;  // copies never carry the chip
        // Member count or copy status can change between listings. When expandability flips, the
        // expander is re-announced and a row that can no longer expand collapses.
        if (couldExpand != CanExpand)
        {
            OnPropertyChanged(nameof(CanExpand));
            OnPropertyChanged(nameof(ExpandGlyph));
            ToggleExpandCommand.NotifyCanExecuteChanged();
            if (!CanExpand)
                IsExpanded = false;
        }
        // Member rows are re-rated on the same decision as the group's own row, and the hold is
        // passed through.
        if (IsExpanded)
            SyncMembers(rerate, hold);
    }

    /// <summary>A group counts as in use unless it's a copy or judged not in use.</summary>
    private static bool InUseOf(ListedGroup listed) =>
        listed.Copy is null && listed.InUse != InUseReason.None;

    /// <summary>The group's row subject — a per-copy group's rows speak <em>for</em> its copy.</summary>
    private static RowSubject SubjectFor(ListedGroup listed, bool background) =>
        listed.Copy is { } copy
            ? new HiddenCopySubject(copy, background)
            : new AppGroupSubject(listed.Group, background);

    /// <summary>
    /// Members follow MembersInOrder and are keyed by their process subject. New rows get the live
    /// columns; existing rows are re-rated or refreshed as rerate says.
    /// </summary>
    private void SyncMembers(bool rerate, bool hold)
    {
        KeyedSync.Apply(
            Members, _membersByKey,
            GroupList.MembersInOrder(_listed.Group),
            m => new ProcessSubject(m).Key,
            m =>
            {
                var row = _main.CreateRow(new ProcessSubject(m));
                row.ShowLiveColumns = true;          // statistics columns on
                return row;
            },
            (row, m) => { if (rerate) row.UpdateAsync(new ProcessSubject(m)); else row.Refresh(new ProcessSubject(m)); },
            hold);
    }
}
