/*
 * Builds the Turned Off page: Mine lists the records of what this tool turned off, and Others
 * lists the scan's other hits. Each refresh builds a TurnedOffView on a pool thread from the store
 * records, the startup list, the service cache, the protection level, the current user's sid and
 * the catalog. It then syncs both collections by item id, dropping results made stale by a newer
 * refresh. Refreshes come from OnShown, a ten-second timer while shown, protection changes,
 * completed row actions and Restore All. Restore All asks for confirmation, runs the tool's own
 * named restore and writes one line per outcome into RestoreResults. It then requests a
 * service-cache refresh and re-reads the page.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>The Turned Off page — what we turned off, nothing more than that,
/// and the things the scan found but left alone.</summary>
public sealed class TurnedOffViewModel : ObservableObject, IPage
{
    /// <summary>How often the page re-reads what we know; cheaper than the
    /// shared tick, which also maintains the protection level.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(10);

    private readonly MainViewModel _main;
    /// <summary>
    /// Mine rows keyed by their record's ItemId.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _mineByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Others rows keyed by the row's ItemId, kept apart from Mine so the two lists never share a
    /// row.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _othersByKey = new(StringComparer.Ordinal);
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _active;
    private bool _hasData;
    private bool _isOthersExpanded;
    /// <summary>
    /// True while Restore All runs. It makes the command unavailable, so a second run cannot start
    /// until the first ends.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Bumped per refresh. A result is applied only if it still matches, so a slower refresh never
    /// replaces a newer one.
    /// </summary>
    private int _version;

    /// <summary>Creates the page.</summary>
    /// <param name="main">The window's view model, for the shared protection
    /// level, refresh events and services.</param>
    public TurnedOffViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));

        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = RefreshEvery
        };
        // Ticks run on the UI thread and only between OnShown and OnHidden.
        _timer.Tick += (_, _) => _ = RefreshAsync();

        // Another page may change the protection level (it is shared), which
        // retires turned-off things other pages then leave out.
        main.ProtectionChanged += (_, _) => _ = RefreshAsync();

        // The command is enabled only with at least one own row and no restore in progress. Its
        // state is re-checked on every change to Mine and around each restore.
        RestoreAllCommand = new AsyncRelayCommand(RestoreAllAsync, () => Mine.Count > 0 && !_restoring);
        ToggleOthersCommand = new RelayCommand(() => IsOthersExpanded = !IsOthersExpanded);

        // Mine's count drives both the empty state and whether Restore All is available.
        Mine.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsMineEmpty));
            RestoreAllCommand.NotifyCanExecuteChanged();
        };
        // Others' count feeds both the heading text and the empty flag.
        Others.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(OthersTitle));
            OnPropertyChanged(nameof(IsOthersEmpty));
        };
    }

    /// <summary>What we turned off, here and now.</summary>
    public ObservableCollection<ItemRowViewModel> Mine { get; } = [];

    /// <summary>The scan's other hits, collapsed away until wanted.</summary>
    public ObservableCollection<ItemRowViewModel> Others { get; } = [];

    /// <summary>The latest "turn everything off back on" outcome, one line each.</summary>
    public ObservableCollection<string> RestoreResults { get; } = [];

    /// <summary>Whether anything has been read yet.</summary>
    public bool HasData
    {
        get => _hasData;
        private set
        {
            // Dependent properties are raised only on an actual change.
            if (!SetProperty(ref _hasData, value))
                return;

            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsMineEmpty));
            OnPropertyChanged(nameof(IsOthersEmpty));
        }
    }

    /// <summary>Whether the page is still waiting for the first read.</summary>
    public bool IsWaiting => !HasData;

    /// <summary>Whether we have turned off nothing that is still here. A warm
    /// sentence, not a red one — it is the normal state.</summary>
    public bool IsMineEmpty => HasData && Mine.Count == 0;

    /// <summary>Whether the scan found nothing else off. Shown collapsed-friendly:
    /// the Others section is collapsed by default, so this is rarely glimpsed.</summary>
    public bool IsOthersEmpty => HasData && Others.Count == 0;

    /// <summary>The Others heading, with the count.</summary>
    public string OthersTitle => Text.F(Strings.TurnedOff_Others_Title, Others.Count);

    /// <summary>Whether the Others group's rows are showing.</summary>
    public bool IsOthersExpanded
    {
        get => _isOthersExpanded;
        set
        {
            // The chevron glyph follows the expanded state.
            if (SetProperty(ref _isOthersExpanded, value))
                OnPropertyChanged(nameof(OthersChevron));
        }
    }

    /// <summary>The expand/collapse glyph source text.</summary>
    public string OthersChevron => IsOthersExpanded ? Strings.Group_Collapse : Strings.Group_Expand;

    /// <summary>Expands or collapses the Others group.</summary>
    public IRelayCommand ToggleOthersCommand { get; }

    /// <summary>"Turn everything off back on" — strictly our own, named, logged list.</summary>
    public IAsyncRelayCommand RestoreAllCommand { get; }

    /// <summary>Whether the last restore reported something worth showing.</summary>
    public bool HasRestoreResults => RestoreResults.Count > 0;

    /// <summary>Starts refreshing: loading it again refreshes what it shows.</summary>
    public void OnShown()
    {
        _active = true;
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
        // A refresh asked for while the page is hidden, for example by a protection change, does
        // nothing.
        if (!_active)
            return;

        var version = ++_version;
        var host = _main.Host;
        // The level is read on the UI thread and passed in, so the background build never reads
        // the view model.
        var level = _main.Protection;

        TurnedOffView view;
        try
        {
            // Task.Run unwraps the async BuildView, so the await yields the view itself.
            view = await Task.Run(() => BuildView(host, level));
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the Turned Off page failed", ex);
            return;
        }

        // A slower refresh must never overwrite a newer one.
        if (version != _version || !_active)
            return;

        // One timestamp serves every row, so all "ago" texts in a refresh are measured from the
        // same moment.
        var now = DateTime.UtcNow;

        KeyedSync.Apply(Mine, _mineByKey, view.Mine,
            r => r.Record.ItemId,
            r =>
            {
                var row = _main.CreateRow(MineSubject(r));
                row.ActionCompleted += OnActionCompleted;
                DecorateMine(row, r, now);
                return row;
            },
            (row, r) =>
            {
                var subject = MineSubject(r);
                // A fresh subject is built every time, and the row is updated only when it
                // compares unequal to the current one.
                if (row.Subject != subject)
                    row.UpdateAsync(subject);
                DecorateMine(row, r, now);
            });

        // The catalog is captured once and used both to create and to update Others rows.
        var catalog = host.Catalog;
        KeyedSync.Apply(Others, _othersByKey, view.Others,
            r => r.ItemId,
            r =>
            {
                var row = _main.CreateRow(OtherSubject(r, catalog));
                row.ActionCompleted += OnActionCompleted;
                // Others rows get only a context line. Revert state is never set for them.
                row.LiveContext = OtherContext(r);
                return row;
            },
            (row, r) =>
            {
                var subject = OtherSubject(r, catalog);
                if (row.Subject != subject)
                    row.UpdateAsync(subject);
                row.LiveContext = OtherContext(r);
            });

        // This is set after the first successful read even if both lists are empty, which lets the
        // empty states show.
        HasData = true;
    }

    /// <summary>
    /// One reading of every source this page shows, taken off the UI thread:
    /// the records first, then what is running and turning on right now (the
    /// page's notes for the on / no-longer states). Driven by the service
    /// cache.
    /// </summary>
    private static async Task<TurnedOffView> BuildView(AppHost host, ProtectionLevel level)
    {
        var records = host.Store.Peek();
        var startup = host.Startup.List();

        var cache = host.ServiceCache;
        // The value is discarded; only the read itself matters, and it happens before
        // PendingRefresh is checked.
        _ = cache.Current;

        var refresh = cache.PendingRefresh;
        // The build waits for a refresh still in flight so it sees the refreshed cache.
        // ConfigureAwait(false) keeps the rest on the pool thread.
        if (refresh is { IsCompleted: false })
            await refresh.ConfigureAwait(false);

        return TurnedOffPage.Build(records, startup, cache.Current,
            level, host.Store.CurrentUserSid, host.Catalog);
    }

    private static TurnedOffSubject MineSubject(TurnedOffRow r)
        => new(r.Record, r.LiveService, r.LiveStartup, r.CanTurnOn);

    private static void DecorateMine(ItemRowViewModel row, TurnedOffRow r, DateTime nowUtc)
    {
        // The "when" text is always present, and a state note is appended only for the states
        // listed below.
        var when = Text.F(Strings.TurnedOff_When, Format.Ago(r.Record.TurnedOffUtc, nowUtc));
        // Any other state, including Reverted, yields no note, so only the "when" text shows.
        var note = r.State switch
        {
            TurnedOffState.OnAgain => Strings.TurnedOff_OnAgain,
            TurnedOffState.NoLongerInstalled => Strings.TurnedOff_NoLongerInstalled,
            // Honest that we cannot turn it on again while policy refuses.
            TurnedOffState.BlockedByPolicy => Strings.Startup_BlockedByPolicy,
            _ => null
        };

        row.LiveContext = note is null ? when : Text.F(Strings.Row_DescriptionWithContext, when, note);
        // Only the Reverted state greys the row.
        row.IsReverted = r.State == TurnedOffState.Reverted;
    }

    /// <summary>An Others row's subject with its registry-choice confirm
    /// pre-composed — the message is part of the subject so coalesced
    /// refreshes re-note the same way.</summary>
    private static OtherToolsSubject OtherSubject(OtherToolsRow r, Catalog catalog)
    {
        // The name comes from the service via the catalog if there is one, otherwise the startup
        // entry's name, otherwise the raw item id.
        var name = r.Service is { } s ? ServiceList.NameOf(s, catalog) : r.Startup?.Name ?? r.ItemId;
        // A confirmation is composed only when the item can be turned on; otherwise it is an empty
        // string.
        var confirm = r.CanTurnOn
            ? TurnedOffPage.ConfirmOther(r, name, catalog, key => Text.Get(key) ?? key)
            : "";

        return new OtherToolsSubject(r.ItemId, r.Startup, r.Service, r.Blocked, confirm);
    }

    /// <summary>Where it comes from, for the row's description line.</summary>
    private static string OtherContext(OtherToolsRow? r) => r switch
    {
        { Blocked: true } => Strings.Startup_BlockedByPolicy,
        { Service: { } s } => ServiceList.StartTypeText(s),
        // The startup entry already says where; the enabled state is on the
        // row itself.
        { Startup: { } e } => StartupViewModel.Context(e),
        _ => ""
    };

    /// <summary>
    /// Returns everything we turned off back to exactly how it was found —
    /// strictly our own, named, logged list — with a named confirmation first.
    /// A warm nothing-here result when the list is empty.
    /// </summary>
    private async Task RestoreAllAsync()
    {
        // Declining the confirmation returns at once, with no restore and no refresh.
        if (!await _main.ConfirmAsync(Strings.TurnedOff_Confirm_RestoreAll))
            return;

        // The flag is set and the command re-checked before the await, so the button greys out at
        // once.
        _restoring = true;
        RestoreAllCommand.NotifyCanExecuteChanged();
        try
        {
            var (names, outcome) = await _main.Host.Actions.RestoreAllNamedAsync();
            var lines = TurnedOffPage.RestoreLines(names, outcome);

            // The previous results are replaced, and the heading always comes first.
            RestoreResults.Clear();
            RestoreResults.Add(Strings.TurnedOff_RestoreResults);

            // An empty outcome still adds a sentence, so the results never show a heading alone.
            if (lines.Count == 0)
                RestoreResults.Add(Strings.TurnedOff_RestoreNothing);
            else
                foreach (var line in lines)
                    RestoreResults.Add(TurnedOffPage.Compose(line, key => Text.Get(key) ?? key));

            // RestoreResults raises nothing for HasRestoreResults by itself, so it is raised here
            // after filling.
            OnPropertyChanged(nameof(HasRestoreResults));

            // A single admin offer is made if any line asks for it.
            if (lines.Any(l => l.Feedback.OfferAdmin))
                _main.OfferAdmin();
        }
        catch (Exception ex)
        {
            AppLog.Error("Restore everything failed", ex);
            // Failures are logged and shown as a message. The cache refresh and page refresh below
            // still run.
            _main.ShowMessage(Text.F(Strings.Message_Unexpected, ex.Message));
        }
        finally
        {
            // Re-enables the command whether the restore succeeded or threw.
            _restoring = false;
            RestoreAllCommand.NotifyCanExecuteChanged();
        }

        // The cache is asked to refresh, and the awaited page refresh then waits for any refresh
        // still pending before building.
        _main.Host.ServiceCache.RequestRefresh();
        await RefreshAsync();
    }

    private void OnActionCompleted(object? sender, ActionResult e)
    {
        // Only service actions ask the service cache to refresh; every action re-reads
        // the page.
        if (sender is ItemRowViewModel { Kind: ItemKind.Service })
            _main.Host.ServiceCache.RequestRefresh();

        _ = RefreshAsync();
    }
}
