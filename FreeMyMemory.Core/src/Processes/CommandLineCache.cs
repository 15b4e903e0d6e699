/*
 * Remembers each process's command line by identity, since it never changes while the process
 * runs: the first Read asks the reader, later ones answer from memory. A reader that throws counts
 * as no line. Retain drops the processes that are gone. Thread-safe.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>Command lines by process identity, read once each.</summary>
public sealed class CommandLineCache
{
    private readonly Func<ProcessIdentity, string?> _read;
    private readonly Dictionary<ProcessIdentity, string?> _lines = [];
    private readonly object _gate = new();

    /// <summary>A cache over <paramref name="read"/>.</summary>
    /// <param name="read">Reads one process's command line; null or a throw when it can't.</param>
    public CommandLineCache(Func<ProcessIdentity, string?> read) => _read = read;

    /// <summary>The process's command line, or null when it can't be read.</summary>
    public string? Read(ProcessIdentity id)
    {
        lock (_gate)
            if (_lines.TryGetValue(id, out var known)) return known;
        string? line;
        try { line = _read(id); }
        catch (Exception) { line = null; }
        lock (_gate) _lines[id] = line;
        return line;
    }

    /// <summary>Forgets every process not in the list.</summary>
    public void Retain(IReadOnlyList<ProcessSample> alive)
    {
        var keep = alive.Select(p => p.Id).ToHashSet();
        lock (_gate)
            foreach (var id in _lines.Keys.Where(k => !keep.Contains(k)).ToList())
                _lines.Remove(id);
    }
}
