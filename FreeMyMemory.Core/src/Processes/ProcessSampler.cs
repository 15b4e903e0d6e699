/*
 * Reads the kernel's process list with NtQuerySystemInformation into a native buffer and parses
 * each fixed-offset entry into a Raw record. Sample keys every process by pid plus start time and
 * compares its CPU tick and IO byte counters with the previous call's values to get rates. It also
 * attaches window counts and a cached path and break-on-termination flag. The previous counters,
 * the info cache, the timestamp and the buffer size are instance state guarded by _gate. The
 * static Resolve helpers rebuild an identity from a bare pid so it can be checked against an
 * expected one.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Interop.Kernel32;
using FreeMyMemory.Core.Interop.NtDll;
using FreeMyMemory.Core.Interop.User32;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>
/// Takes full process snapshots and computes CPU%, and IO
/// bytes/sec from tick/counter deltas between consecutive snapshots.
/// </summary>
public sealed class ProcessSampler
{
    /// <summary>
    /// Resolve falls back to the kernel snapshot only on this error.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    // ERROR_INSUFFICIENT_BUFFER is harmless here: the buffer grows and
    // the query is retried.
    private const int ErrorInsufficientBuffer = 122;

    private readonly Catalog _catalog;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced wholesale on each Sample, so processes that have exited drop out and pid reuse
    /// never inherits old counters.
    /// </summary>
    private Dictionary<ProcessIdentity, Prev> _prev = [];
    /// <summary>
    /// Cache that lets each process identity be opened for its path and flag only once.
    /// </summary>
    private Dictionary<ProcessIdentity, Info> _info = [];
    /// <summary>
    /// Zero means no sample has been taken yet, which makes dt 0 and every rate 0.
    /// </summary>
    private long _prevStamp;
    /// <summary>
    /// Starts at 1 MiB; ReadRaw(ref) writes grown sizes back here so later snapshots allocate
    /// enough at once.
    /// </summary>
    private uint _bufferSize = 1 << 20;

    // Byte offsets of SYSTEM_PROCESS_INFORMATION x64 (stable).
    private const int OffNext = 0x00;
    private const int OffCreate = 0x20;
    private const int OffUser = 0x28;
    private const int OffKernel = 0x30;
    private const int OffImageLength = 0x38;
    private const int OffImageBuffer = 0x40;
    private const int OffPid = 0x50;
    private const int OffParentPid = 0x58;
    private const int OffSession = 0x64;
    private const int OffWorkingSet = 0x90;
    private const int OffPrivate = 0xC8;
    private const int OffReadBytes = 0xE8;
    private const int OffWriteBytes = 0xF0;
    /// <summary>
    /// Parse needs a full entry to fit at the current offset, so the widest read (0xF0 plus 8
    /// bytes) stays inside the buffer.
    /// </summary>
    private const int MinEntrySize = 0x100;

    public ProcessSampler(Catalog catalog) => _catalog = catalog;

    /// <summary>Takes a snapshot. The first one always has 0 CPU/IO (no baseline yet).</summary>
    public IReadOnlyList<ProcessSample> Sample()
    {
        // Sample swaps the shared dictionaries and may grow _bufferSize, so concurrent calls must
        // not interleave.
        lock (_gate)
        {
            var raws = ReadRaw();
            var now = Stopwatch.GetTimestamp();
            var dt = _prevStamp == 0 ? 0.0 : Stopwatch.GetElapsedTime(_prevStamp, now).TotalSeconds;

            IReadOnlyDictionary<int, int> visible;
            try
            {
                // A failure here only loses window counts, which then default to 0 for every
                // process.
                visible = WindowEnumerator.VisibleWindowCounts();
            }
            catch (Exception)
            {
                visible = new Dictionary<int, int>();
            }

            var nextPrev = new Dictionary<ProcessIdentity, Prev>(raws.Count);
            var nextInfo = new Dictionary<ProcessIdentity, Info>(raws.Count);
            var list = new List<ProcessSample>(raws.Count);
            foreach (var r in raws)
            {
                // Pid 0 is skipped.
                if (r.Pid == 0) continue;
                // An entry whose create time cannot be converted has no identity and is left out.
                if (ProcessNative.ToUtc(r.Create) is not { } start) continue;
                var id = new ProcessIdentity(r.Pid, start);

                var cpu = 0.0;
                var io = 0.0;
                // A pid reused by a new process has a different start time, misses here, and
                // reports 0 instead of a delta against another process.
                if (_prev.TryGetValue(id, out var p) && dt > 0)
                {
                    cpu = CpuPercent(
                        r.CpuTicks - p.CpuTicks, dt, Environment.ProcessorCount);
                    io = BytesPerSec(r.IoBytes - p.IoBytes, dt);
                }
                nextPrev[id] = new Prev(r.CpuTicks, r.IoBytes);

                // Path and breakaway are per-process probes: a process
                // that cannot be opened with those rights is still listed.
                if (!_info.TryGetValue(id, out var info)) info = ReadInfo(id);
                nextInfo[id] = info;

                // A successful probe wins; when the probe returned null, the flag falls back to
                // the catalog rating being Locked.
                var breakaway = info.BreakOnTermination ??
                    _catalog.FindProcess(r.Name) is { Rating: Rating.Locked };
                list.Add(new ProcessSample(
                    id, r.ParentPid, r.Name, info.Path,
                    r.Private, r.WorkingSet, cpu, io, 0.0,
                    visible.GetValueOrDefault(r.Pid), r.Session, breakaway));
            }
            // Swapping after the loop keeps only identities seen in this snapshot.
            _prev = nextPrev;
            _info = nextInfo;
            _prevStamp = now;
            return list;
        }
    }

    private readonly record struct Prev(long CpuTicks, long IoBytes);
    private readonly record struct Info(string? Path, bool? BreakOnTermination);

    /// <summary>
    /// Resolves whoever owns a pid right now; null when it cannot be determined.
    /// </summary>
    public static ProcessIdentity? Resolve(int pid)
    {
        try
        {
            using var h = ProcessNative.Open(pid, false, out var err);
            if (h is not null)
                return ProcessNative.StartTimeUtc(h) is { } start
                    ? new ProcessIdentity(pid, start) : null;
            // Errors other than access denied mean the pid cannot be resolved.
            if (err != ErrorAccessDenied) return null;
            // No right at all on it: only the kernel snapshot has the start time.
            foreach (var r in ReadRaw(1u << 20))
                if (r.Pid == pid)
                    return ProcessNative.ToUtc(r.Create) is { } start
                        ? new ProcessIdentity(pid, start) : null;
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="live"/> is the same process instance as
    /// <paramref name="expected"/>, not merely an unrelated process reusing the pid.
    /// </summary>
    public static bool IsSameProcess(ProcessIdentity expected, ProcessIdentity? live) => live == expected;

    /// <summary>
    /// The identity we may act on now: the live process when it is the expected
    /// instance, otherwise null. The start time turns a bare pid into an instance
    /// identity so a recycled pid is never acted on unknowingly.
    /// </summary>
    public static ProcessIdentity? ResolveIdentity(ProcessIdentity expected, ProcessIdentity? live)
        => IsSameProcess(expected, live) ? live : null;

    /// <summary>
    /// Identities are equal only when both pid and start time match, so an exited process whose pid
    /// was reused reports false.
    /// </summary>
    public static bool IsStillRunning(ProcessIdentity expected) => IsSameProcess(expected, Resolve(expected.Pid));

    /// <summary>CPU% from a tick delta at a wall interval, capped at 100.</summary>
    public static double CpuPercent(long deltaTicks, double wallSeconds, int processorCount)
    {
        if (deltaTicks <= 0 || wallSeconds <= 0 || processorCount <= 0) return 0;
        // Ticks are 100 ns units; e.g. 20,000,000 ticks over 2 s on 4 processors gives 20e6 / (2 ×
        // 1e7 × 4) × 100 = 25%.
        var pct = deltaTicks / (wallSeconds * 10_000_000.0 * processorCount) * 100.0;
        return Math.Min(100.0, pct);
    }

    public static double BytesPerSec(long deltaBytes, double wallSeconds)
        => deltaBytes <= 0 || wallSeconds <= 0 ? 0 : deltaBytes / wallSeconds;

    internal static string? QueryPath(ProcessHandle h)
    {
        // Tries 1,024 to 32,768 chars, doubling each time, retrying only on an insufficient
        // buffer.
        for (var size = 1 << 10; size <= 1 << 15; size *= 2)
        {
            var buf = new char[size];
            var len = (uint)buf.Length;
            if (ProcessNative.QueryFullProcessImageNameW(h, 0, buf, ref len))
                return len > 0 ? new string(buf, 0, (int)len) : null;
            if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer) return null;
        }
        return null;
    }

    private static bool? QueryBreakOnTermination(ProcessHandle h)
    {
        var buf = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(buf, 0);
            // A negative NTSTATUS gives null (unknown); otherwise any nonzero value means the flag
            // is set.
            return ProcessNative.NtQueryInformationProcess(
                h, ProcessNative.ProcessBreakOnTermination, buf, sizeof(int), out _) < 0
                    ? null
                    : Marshal.ReadInt32(buf) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>Path and break-on-termination flag of a process. Nulls when
    /// the process cannot be opened or queried.</summary>
    private static Info ReadInfo(ProcessIdentity id)
    {
        try
        {
            using var h = ProcessNative.OpenVerified(id, true);
            return h is null ? new Info(null, null)
                : new Info(QueryPath(h), QueryBreakOnTermination(h));
        }
        catch (Exception)
        {
            // Any failure counts as unknown, so the process is still listed without path or flag.
            return new Info(null, null);
        }
    }

    // ----------------------------------------------------------------
    // Native snapshot
    // ----------------------------------------------------------------

    private List<Raw> ReadRaw() => ReadRaw(ref _bufferSize);

    private static List<Raw> ReadRaw(uint initialSize) => ReadRaw(ref initialSize);

    private static List<Raw> ReadRaw(ref uint size)
    {
        var buf = IntPtr.Zero;
        try
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                buf = Marshal.AllocHGlobal((nint)size);
                var status = ProcessNative.NtQuerySystemInformation(
                    ProcessNative.SystemProcessInformation, buf, size, out var needed);
                // A too-small buffer is freed before resizing so finally never frees a stale
                // pointer.
                if (status == ProcessNative.StatusInfoLengthMismatch)
                {
                    Marshal.FreeHGlobal(buf);
                    buf = IntPtr.Zero;
                    // E.g. needed 1,200,000 with size 1,048,576 gives max(1,462,144, 2,097,152) =
                    // 2,097,152; the 256 KiB slack covers processes started between calls.
                    size = Math.Max(needed + (256u << 10), size * 2);
                    continue;
                }
                // Any other negative status is a hard failure; Sample lets it propagate while
                // Resolve turns it into null.
                if (status < 0)
                    throw new InvalidOperationException(
                        $"NtQuerySystemInformation failed: 0x{status:X8}");

                // Parse copies everything into managed values, so the list stays valid after
                // finally frees the buffer.
                return Parse(buf, size);
            }
            // Reached after ten successive length mismatches.
            throw new InvalidOperationException("NtQuerySystemInformation: buffer kept growing.");
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        }
    }

    private static List<Raw> Parse(IntPtr buf, uint size)
    {
        var list = new List<Raw>(512);
        long offset = 0;
        // Entries are chained by relative offsets inside the buffer.
        while (offset + MinEntrySize <= size)
        {
            var entry = IntPtr.Add(buf, (int)offset);
            // The image length is in bytes, halved into UTF-16 chars; entries with no image get an
            // empty name.
            var imageLen = (ushort)Marshal.ReadInt16(entry, OffImageLength);
            var imagePtr = Marshal.ReadIntPtr(entry, OffImageBuffer);
            var name = imagePtr != IntPtr.Zero && imageLen > 0
                ? Marshal.PtrToStringUni(imagePtr, imageLen / 2) ?? ""
                : "";

            list.Add(new Raw(
                Pid: (int)Marshal.ReadIntPtr(entry, OffPid),
                ParentPid: (int)Marshal.ReadIntPtr(entry, OffParentPid),
                Name: name,
                Create: Marshal.ReadInt64(entry, OffCreate),
                CpuTicks: Marshal.ReadInt64(entry, OffUser) + Marshal.ReadInt64(entry, OffKernel),
                IoBytes: Marshal.ReadInt64(entry, OffReadBytes) + Marshal.ReadInt64(entry, OffWriteBytes),
                Private: Marshal.ReadIntPtr(entry, OffPrivate),
                Session: Marshal.ReadInt32(entry, OffSession),
                WorkingSet: Marshal.ReadIntPtr(entry, OffWorkingSet)));

            // The next offset is relative to this entry; 0 marks the last one.
            var next = (uint)Marshal.ReadInt32(entry, OffNext);
            if (next == 0) break;
            offset += next;
        }
        return list;
    }

    private readonly record struct Raw(
        int Pid, int ParentPid, string Name,
        long Create, long CpuTicks, long IoBytes,
        long Private, int Session, long WorkingSet);
}
