/*
 * Records which process had the foreground, and when, from the system's foreground event. The hook
 * is set on the thread that builds the tracker (the UI thread, whose message loop delivers the
 * events); the readings are kept in lock-free maps so the sampler thread can read them at any time.
 * The process in front now reads as seen now; one that lost the foreground, as of that moment.
 * This process's own windows are never recorded.
 */
using System.Collections.Concurrent;
using FreeMyMemory.Core.Interop.User32;

namespace FreeMyMemory.Core.Advisor;

/// <summary>The last foreground app other than this one, and when each pid last had the foreground.</summary>
public sealed class ForegroundTracker : IForegroundSource, IDisposable
{
    private readonly ConcurrentDictionary<int, DateTime> _lastUtc = new();
    private readonly int _ownPid = Environment.ProcessId;
    /// <summary>Kept in a field so the delegate outlives every call the hook makes.</summary>
    private readonly User32Native.WinEventProc _callback;
    private nint _hook;
    private int _lastPid;
    /// <summary>Whoever is in front now, this process included.</summary>
    private int _currentPid;

    /// <summary>Starts listening; the process in front now counts as seen now.</summary>
    public ForegroundTracker()
    {
        _callback = (_, _, hwnd, _, _, _, _) => Record(hwnd);
        _hook = User32Native.SetWinEventHook(User32Native.EventSystemForeground, User32Native.EventSystemForeground,
            0, _callback, 0, 0, User32Native.WinEventOutOfContext);
        Record(User32Native.GetForegroundWindow());
    }

    /// <inheritdoc/>
    public int LastExternalForegroundPid => Volatile.Read(ref _lastPid);

    /// <inheritdoc/>
    public DateTime? LastForegroundUtc(int pid) =>
        pid != 0 && pid != _ownPid && pid == Volatile.Read(ref _currentPid) ? DateTime.UtcNow
        : _lastUtc.TryGetValue(pid, out var at) ? at : null;

    private void Record(nint hwnd)
    {
        if (hwnd == 0) return;
        User32Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return;
        var now = DateTime.UtcNow;
        // The one leaving the foreground had it until now.
        var previous = Interlocked.Exchange(ref _currentPid, pid);
        if (previous != 0 && previous != _ownPid) _lastUtc[previous] = now;
        if (pid == _ownPid) return;
        _lastUtc[pid] = now;
        Volatile.Write(ref _lastPid, pid);
    }

    /// <summary>Stops listening.</summary>
    public void Dispose()
    {
        var hook = Interlocked.Exchange(ref _hook, 0);
        if (hook != 0) User32Native.UnhookWinEvent(hook);
    }
}
