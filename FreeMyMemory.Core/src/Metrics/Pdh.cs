/*
 * Wraps the Windows PDH API for counter sampling. A PdhQuery owns one native query handle;
 * AddCounter registers counters on it, Collect takes one sample of all of them, and TryGetDouble
 * or GetArray then read the latest sample. Calls must run in that order, and array reads of rate
 * counters need earlier collections. A single lock serializes every call, and Dispose flips a flag
 * that turns every later call into a harmless failure value.
 */
namespace FreeMyMemory.Core.Metrics;

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// A native handle to one PDH query, closed exactly once.
/// </summary>
internal sealed class PdhQueryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public PdhQueryHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle()
    {
        // PdhCloseQuery returns zero on success and also closes every counter added to the query.
        return Pdh.PdhCloseQuery(handle) == 0u;
    }
}

/// <summary>
/// One PDH counter registered on a <see cref="PdhQuery"/>.
/// </summary>
public sealed class PdhCounter
{
    internal PdhCounter(nint handle)
    {
        Handle = handle;
    }

    /// <summary>
    /// The query owns this handle; it is never closed on its own and becomes meaningless once the
    /// query is disposed.
    /// </summary>
    internal nint Handle { get; }
}

/// <summary>
/// A synchronized PDH query: counters registered via
/// <see cref="AddCounter(string)"/> sample together on each
/// <see cref="Collect()"/> and are read with plain global calls
/// afterwards.
/// <para>
/// Every operation takes one object-level lock because a formatted-read
/// buffer is shared state. All methods no-op once disposed so a monitor
/// that is still winding down cannot hit freed native memory.
/// </para>
/// </summary>
public sealed class PdhQuery : IDisposable
{
    private const uint FmtDouble = 0x00000200;   // PDH_FMT_DOUBLE
    /// <summary>
    /// NOCAP100 lets percentages exceed 100, for example total processor time summed across cores.
    /// </summary>
    private const uint FmtNoCap100 = 0x00008000; // PDH_FMT_NOCAP100
    private const uint FmtNoScale = 0x00001000;  // PDH_FMT_NOSCALE
    /// <summary>Slack on a regrown array buffer, for instances that appear between two calls.</summary>
    private const uint BufferPadding = 4 * 1024;
    private const uint MoreData = 0x800007D2; // PDH_MORE_DATA
    private const uint CStatusValid = 0x0;
    /// <summary>
    /// Only these two counter statuses are accepted; every other status, such as invalid data, is
    /// rejected by the reads.
    /// </summary>
    private const uint CStatusNew = 0x1;

    /// <summary>
    /// Mirrors one array element: a pointer to the instance name, followed by the formatted value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PdhItem
    {
        public nint Name;
        public PdhValueNative Value;
    }

    private readonly PdhQueryHandle _query;
    private readonly object _gate = new();
    private nint _buffer;
    /// <summary>
    /// The array buffer starts at 16 KiB, is allocated on first use, grows on demand, and is reused
    /// across calls until Dispose frees it.
    /// </summary>
    private uint _bufferSize = 16 * 1024;
    private bool _disposed;

    public PdhQuery()
    {
        try
        {
            if (Pdh.PdhOpenQueryW(nint.Zero, nint.Zero, out PdhQueryHandle q) != 0u)
            {
                // A fresh, never-set handle is invalid, so AddCounter and Collect see IsInvalid
                // and return their failure values.
                q = new PdhQueryHandle(); // invalid handle — all later calls no-op
            }
            _query = q;
        }
        catch (Exception)
        {
            _query = new PdhQueryHandle();
        }
    }

    /// <summary>Collections that have succeeded.</summary>
    public int CollectCount { get; private set; }

    /// <summary>Registers <paramref name="englishPath"/>; null once disposed.</summary>
    public PdhCounter? AddCounter(string englishPath)
    {
        lock (_gate)
        {
            if (_disposed || _query.IsInvalid)
            {
                return null;
            }
            try
            {
                // English counter paths work regardless of the system display language.
                return Pdh.PdhAddEnglishCounterW(_query, englishPath, nint.Zero, out nint h) == 0u
                    ? new PdhCounter(h)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>Samples every counter on the query; true on success.</summary>
    public bool Collect()
    {
        lock (_gate)
        {
            if (_disposed || _query.IsInvalid)
            {
                return false;
            }
            try
            {
                if (Pdh.PdhCollectQueryData(_query) != 0u)
                {
                    return false;
                }
                // Only successful samples are counted, so callers can tell how many complete
                // samples exist.
                CollectCount++;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the counter as a double. False when the read fails or the
    /// status flags the value as neither valid nor new.
    /// </summary>
    public bool TryGetDouble(PdhCounter counter, out double value)
    {
        value = 0;
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }
            try
            {
                if (Pdh.PdhGetFormattedCounterValue(counter.Handle,
                        FmtDouble | FmtNoCap100, out _, out PdhValueNative v) != 0u)
                {
                    return false;
                }
                // A call can succeed yet carry a bad status or a non-finite value; both are
                // treated as no reading.
                if (v.CStatus is not (CStatusValid or CStatusNew) || !double.IsFinite(v.Value))
                {
                    return false;
                }
                value = v.Value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads every instance of a wildcard counter. One collection feeds any
    /// number of array reads. Names and values are copied out of the native
    /// buffer before returning so callers can keep them after further calls
    /// regrow it.
    /// </summary>
    public List<KeyValuePair<string, double>> GetArray(PdhCounter counter, bool noScale = false)
    {
        var result = new List<KeyValuePair<string, double>>();
        lock (_gate)
        {
            if (_disposed)
            {
                return result;
            }
            try
            {
                // Up to four sizing attempts; if every attempt reports MoreData, the loop ends and
                // an empty list is returned.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (_buffer == nint.Zero)
                    {
                        _buffer = Marshal.AllocHGlobal((nint)_bufferSize);
                    }

                    // Passed in as the buffer capacity; on MoreData, PDH writes the required size
                    // back into it.
                    uint size = _bufferSize;
                    uint status = Pdh.PdhGetFormattedCounterArrayW(counter.Handle,
                        FmtDouble | FmtNoCap100 | (noScale ? FmtNoScale : 0),
                        ref size, out uint itemCount, _buffer);

                    if (status == MoreData)
                    {
                        Marshal.FreeHGlobal(_buffer);
                        _buffer = nint.Zero;
                        _bufferSize = Math.Max(size, _bufferSize) + BufferPadding;
                        continue;
                    }
                    if (status != 0u)
                    {
                        return result;
                    }

                    // Items sit back to back at the start of the buffer, while their name strings
                    // point elsewhere inside the same buffer.
                    int itemSize = Marshal.SizeOf<PdhItem>();
                    for (int i = 0; i < itemCount; i++)
                    {
                        PdhItem item = Marshal.PtrToStructure<PdhItem>(nint.Add(_buffer, i * itemSize));
                        if (item.Value.CStatus is not (CStatusValid or CStatusNew)
                            || !double.IsFinite(item.Value.Value))
                        {
                            continue;
                        }
                        // Copying the name into a managed string here keeps it valid after the
                        // buffer is freed or overwritten.
                        string? name = Marshal.PtrToStringUni(item.Name);
                        if (name is not null)
                        {
                            result.Add(new KeyValuePair<string, double>(name, item.Value.Value));
                        }
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                // On an exception the partial list is cleared, so callers get either a complete
                // array or nothing.
                result.Clear();
            }
            return result;
        }
    }

    /// <summary>
    /// Runs under the lock, so no read can be using the buffer while it is freed; repeated calls
    /// return immediately.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _query.Dispose();
            if (_buffer != nint.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = nint.Zero;
            }
        }
    }
}

/// <summary>
/// The pdh.dll functions, Unicode; each returns a PDH status, 0 on success.
/// </summary>
internal static class Pdh
{
    [DllImport("pdh.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern uint PdhOpenQueryW(nint dataSource, nint userData, out PdhQueryHandle query);

    [DllImport("pdh.dll", ExactSpelling = true)]
    internal static extern uint PdhCloseQuery(nint query);

    [DllImport("pdh.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern uint PdhAddEnglishCounterW(PdhQueryHandle query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll", ExactSpelling = true)]
    internal static extern uint PdhCollectQueryData(PdhQueryHandle query);

    [DllImport("pdh.dll", ExactSpelling = true)]
    internal static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhValueNative value);

    [DllImport("pdh.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, out uint count, nint buffer);
}
