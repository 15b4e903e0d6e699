/*
 * Keeps the last service list so that ratings can read it on every call without waiting on the
 * service control manager. A read of a list older than the maximum age starts one background load;
 * until it lands, readers get the previous list.
 */
namespace FreeMyMemory.Core.Services;

/// <summary>The service list, refreshed in the background when it gets stale.</summary>
public sealed class ServiceListCache
{
    private readonly Func<IReadOnlyList<ServiceInfo>> _load;
    private readonly TimeSpan _maxAge;
    private readonly object _gate = new();
    private IReadOnlyList<ServiceInfo> _current = [];
    private DateTime _loadedUtc = DateTime.MinValue;
    /// <summary>Set by RequestRefresh, so the next read loads even within the maximum age.</summary>
    private bool _stale = true;
    private Task? _pending;

    /// <summary>A cache over <paramref name="load"/>, whose list counts as fresh for <paramref name="maxAge"/>.</summary>
    public ServiceListCache(Func<IReadOnlyList<ServiceInfo>> load, TimeSpan maxAge)
    {
        _load = load;
        _maxAge = maxAge;
    }

    /// <summary>The last list loaded (empty before the first); never blocks, and starts a load when stale.</summary>
    public IReadOnlyList<ServiceInfo> Current
    {
        get
        {
            Refresh();
            return Volatile.Read(ref _current);
        }
    }

    /// <summary>The load in flight, or null.</summary>
    public Task? PendingRefresh
    {
        get { lock (_gate) return _pending; }
    }

    /// <summary>Marks the list stale and starts a load, e.g. after an action changed a service.</summary>
    public void RequestRefresh()
    {
        lock (_gate) _stale = true;
        Refresh();
    }

    /// <summary>Starts the first load; the task ends when it has landed.</summary>
    public Task WarmUpAsync() => Refresh();

    private Task Refresh()
    {
        lock (_gate)
        {
            if (_pending is not null) return _pending;
            if (!_stale && DateTime.UtcNow - _loadedUtc < _maxAge) return Task.CompletedTask;
            _stale = false;
            return _pending = Task.Run(Load);
        }
    }

    private void Load()
    {
        try { Volatile.Write(ref _current, _load()); }
        // A failed load keeps the previous list; the next stale read tries again.
        catch (Exception) { }
        finally
        {
            lock (_gate)
            {
                _loadedUtc = DateTime.UtcNow;
                _pending = null;
            }
        }
    }
}
