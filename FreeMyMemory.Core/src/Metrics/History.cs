/*
 * A ring of the latest readings of one figure, for the Performance page's graphs: adding past the
 * capacity drops the oldest. Values hands out a copy, oldest first. Thread-safe.
 */
namespace FreeMyMemory.Core.Metrics;

/// <summary>The latest readings of one figure, oldest first.</summary>
public sealed class History
{
    /// <summary>Enough for the longest graph at the shortest interval.</summary>
    public const int DefaultCapacity = 600;

    private readonly double[] _ring;
    private readonly object _gate = new();
    private int _start, _count;

    /// <summary>An empty ring holding up to <paramref name="capacity"/> readings.</summary>
    public History(int capacity = DefaultCapacity) => _ring = new double[capacity];

    /// <summary>A copy of the readings, oldest first.</summary>
    public IReadOnlyList<double> Values
    {
        get
        {
            lock (_gate)
            {
                var copy = new double[_count];
                for (var i = 0; i < _count; i++) copy[i] = _ring[(_start + i) % _ring.Length];
                return copy;
            }
        }
    }

    /// <summary>Appends a reading, dropping the oldest when full.</summary>
    public void Add(double value)
    {
        lock (_gate)
        {
            _ring[(_start + _count) % _ring.Length] = value;
            if (_count < _ring.Length) _count++;
            else _start = (_start + 1) % _ring.Length;
        }
    }
}
