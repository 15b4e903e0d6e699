/*
 * Keeps Rows in step with every service on the PC, filtered by the search text, but only while the
 * tab is active. A refresh comes from timer ticks, search changes, activation, the end of a hover
 * hold, and completed row actions. Each refresh loads the list off the UI thread from the service
 * cache and drops its result if a newer refresh started meanwhile. It then matches rows by key on
 * the UI thread and can keep the current order while the pointer holds a row.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// The whole-system Services tab: every service on this PC. It refreshes itself, because a service can start or
/// stop on its own.
/// </summary>
public sealed class ServicesTabViewModel : ObservableObject, IHoverHold
{
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(5);

    private readonly MainViewModel _main;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _hold is the pointer hold. _heldBack records that the last refresh kept the old order, so
    /// releasing the hold must reorder.
    /// </summary>
    private bool _hold;
    private bool _active;
    private bool _hasData;
    private bool _heldBack;
    /// <summary>
    /// Raised by every refresh; a refresh whose number is no longer current throws its result away.
    /// </summary>
    private int _version;
    /// <summary>
    /// Maps each service key to its row, shared with KeyedSync so rows are reused.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _byKey = [];

    public ObservableCollection<ItemRowViewModel> Rows { get; } = [];

    public ServicesTabViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = RefreshEvery };
        _timer.Tick += (_, _) => RefreshAsync(force: false);
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
    }

    public bool HasData
    {
        get => _hasData;
        // IsWaiting and IsEmpty depend on HasData, so both are raised when it changes.
        private set { if (!SetProperty(ref _hasData, value)) return; OnPropertyChanged(nameof(IsWaiting)); OnPropertyChanged(nameof(IsEmpty)); }
    }

    public bool IsWaiting => !HasData;
    public bool IsEmpty => HasData && Rows.Count == 0;

    public string Search
    {
        get => _search;
        // Null becomes "". The refresh is forced, so a new search reorders even during a hold.
        set { if (SetProperty(ref _search, value ?? "")) RefreshAsync(force: true); }
    }
    private string _search = "";

    public bool HoldPositions
    {
        set
        {
            if (_hold == value) return;
            _hold = value;
            if (!value && _heldBack) RefreshAsync(force: true);   // the rows that moved while pointed at catch up on their own
        }
    }

    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            // Deactivating clears the hold, so the next visit does not start with a stale held
            // order.
            if (value) { _timer.Start(); RefreshAsync(force: true); }
            else { _timer.Stop(); _hold = false; }
        }
    }

    private async Task RefreshAsync(bool force)
    {
        if (!_active) return;
        // Example: refresh 3 is still loading when refresh 4 starts, so when 3 finishes, _version
        // is 4 and its result is dropped.
        int version = ++_version;
        // Snapshot the search and host now, so the background work uses the values of this call.
        var search = _search;
        var host = _main.Host;

        IReadOnlyList<ServiceInfo> all;
        try
        {
            all = await Task.Run(async () =>
            {
                var cache = host.ServiceCache;
                _ = cache.Current;                           // start the staged load
                var pending = cache.PendingRefresh;
                // Waits only for a refresh still in progress, then reads Current again.
                if (pending is { IsCompleted: false })
                    await pending.ConfigureAwait(false);
                return ServiceList.Select(cache.Current, host.Catalog, search);
            });
        }
        catch (Exception ex)
        {
            AppLog.Error("Listing services failed", ex);
            // A failed load leaves the rows and HasData as they were.
            return;
        }
        if (version != _version || !_active)
        {
            return;
        }

        // A forced refresh always reorders; a timer tick during a hold keeps the order and marks
        // it for catch-up.
        _heldBack = _hold && !force;

        // Reuse rows by key, so a row that changes under the pointer does not jump.
        KeyedSync.Apply(
            Rows, _byKey, all,
            keyOf: s => new ServiceSubject(s).Key,
            create: s =>
            {
                // create runs on the UI thread (Apply is called there), so touching the VM here is safe.
                var row = _main.CreateRow(new ServiceSubject(s));
                row.ShowServiceColumns = true;
                row.ActionCompleted += OnActionCompleted;
                return row;
            },
            update: (row, s) =>
            {
                // When the stored service equals the new one, the row is not touched.
                if (row.Subject is ServiceSubject existing && existing.Service == s)
                    return;                                  // unchanged - keep it
                row.UpdateAsync(new ServiceSubject(s));
            },
            holdPositions: _heldBack);

        HasData = true;                                    // only now - a second visit starts from the last data, not from Waiting
    }

    /// <summary>
    /// async void because it is an event handler, so every exception is caught here.
    /// </summary>
    private async void OnActionCompleted(object? sender, FreeMyMemory.Core.Actions.ActionResult result)
    {
        try
        {
            var cache = _main.Host.ServiceCache;
            // Asks the cache to reload so the action's effect shows. The unforced refresh still
            // respects a hover hold.
            cache.RequestRefresh();
            var pending = cache.PendingRefresh;
            if (pending is not null)
                await pending;
            await RefreshAsync(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("Refreshing services after an action failed", ex);
        }
    }
}
