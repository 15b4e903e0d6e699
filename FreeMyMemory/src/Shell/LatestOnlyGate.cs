/*
 * Lets at most one piece of work through until it is done: TryEnter succeeds only while nothing
 * is in flight, Exit opens the gate again. Used so at most one snapshot waits for the UI thread.
 */
namespace FreeMyMemory.Shell;

/// <summary>An Interlocked flag: enter on one thread, exit on another.</summary>
public sealed class LatestOnlyGate
{
    int _busy;

    /// <summary>True when the gate was open and is now taken.</summary>
    public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    /// <summary>Opens the gate for the next piece of work.</summary>
    public void Exit() => Volatile.Write(ref _busy, 0);
}
