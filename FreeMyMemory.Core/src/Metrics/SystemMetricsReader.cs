/*
 * Reads the whole machine's figures in one go: memory from GlobalMemoryStatusEx and
 * GetPerformanceInfo, and through one PDH query the processor (overall, per core, clock), the
 * physical disks, the network interfaces, the GPU engines and adapter memory, the memory
 * compression store and running Hyper-V guests. The GPU's total dedicated memory comes from DXGI
 * once; without a hardware adapter there is no GPU. Its temperature comes from the kernel's
 * display driver interface (D3DKMT), where the driver reports one. The installed Hyper-V guests
 * are read once through WMI, so a guest that is switched off is listed too. Each Read also leaves
 * the GPU use per pid and the guests for the metrics sampler. Rate counters need two collections,
 * so the constructor collects once; memory is exact on the first Read.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using FreeMyMemory.Core.Interop.Kernel32;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Metrics;

/// <summary>One reading of the machine's memory, processor, disks, network and GPU.</summary>
public sealed class SystemMetricsReader : IDisposable
{
    /// <summary>The GPU engine types the Performance page has labels for (keys Perf_Gpu_Engine_*).</summary>
    public static IEnumerable<string> KnownEngineTypes { get; } = ["3D", "Compute", "Copy", "VideoDecode", "VideoEncode"];

    /// <summary>A percentage held to 0..100.</summary>
    public static double ClampPercent(double value) => Math.Clamp(value, 0, 100);

    /// <summary>Bytes in one page of a Hyper-V partition.</summary>
    private const long GuestPageBytes = 4096;

    /// <summary>A GPU Engine instance: pid_N_luid_..._phys_N_eng_N_engtype_TYPE.</summary>
    private static readonly Regex EngineInstance = new(@"^pid_(\d+)_(luid_.+_phys_\d+_eng_\d+)_engtype_(.+)$", RegexOptions.CultureInvariant);

    private readonly PdhQuery _query = new();
    private readonly PdhCounter? _cpu, _cores, _performance, _frequency, _diskIdle, _diskRead, _diskWrite,
        _netSent, _netReceived, _gpuEngine, _gpuDedicated, _gpuShared, _compressed, _guestPages;
    /// <summary>Null when the machine has no hardware GPU.</summary>
    private readonly long? _gpuDedicatedTotal;
    /// <summary>The D3DKMT handle of the hardware adapter; null when it could not be opened.</summary>
    private readonly uint? _gpuAdapter;
    /// <summary>The names of the installed Hyper-V guests, running or not.</summary>
    private readonly List<string> _installedGuests = InstalledGuests();

    /// <summary>Opens the counters and takes the first collection.</summary>
    public SystemMetricsReader()
    {
        _cpu = _query.AddCounter(@"\Processor Information(_Total)\% Processor Utility");
        _cores = _query.AddCounter(@"\Processor Information(*)\% Processor Utility");
        _performance = _query.AddCounter(@"\Processor Information(_Total)\% Processor Performance");
        _frequency = _query.AddCounter(@"\Processor Information(_Total)\Processor Frequency");
        _diskIdle = _query.AddCounter(@"\PhysicalDisk(*)\% Idle Time");
        _diskRead = _query.AddCounter(@"\PhysicalDisk(*)\Disk Read Bytes/sec");
        _diskWrite = _query.AddCounter(@"\PhysicalDisk(*)\Disk Write Bytes/sec");
        _netSent = _query.AddCounter(@"\Network Interface(*)\Bytes Sent/sec");
        _netReceived = _query.AddCounter(@"\Network Interface(*)\Bytes Received/sec");
        _compressed = _query.AddCounter(@"\Process(Memory Compression)\Working Set");
        _guestPages = _query.AddCounter(@"\Hyper-V VM Vid Partition(*)\Physical Pages Allocated");
        _gpuDedicatedTotal = DedicatedVideoMemory(out var luid);
        if (_gpuDedicatedTotal is not null)
        {
            _gpuAdapter = OpenAdapter(luid);
            _gpuEngine = _query.AddCounter(@"\GPU Engine(*)\Utilization Percentage");
            _gpuDedicated = _query.AddCounter(@"\GPU Adapter Memory(*)\Dedicated Usage");
            _gpuShared = _query.AddCounter(@"\GPU Adapter Memory(*)\Shared Usage");
        }
        _query.Collect();
    }

    /// <summary>GPU use per pid at the last Read (its busiest engine), 0..100.</summary>
    internal IReadOnlyDictionary<int, double> GpuByPid { get; private set; } = new Dictionary<int, double>();

    /// <summary>The Hyper-V guests at the last Read; those switched off use no memory.</summary>
    internal IReadOnlyList<VirtualPcUsage> VirtualPcs { get; private set; } = [];

    /// <summary>Takes one reading; counters that can't be read give zeros or empty lists.</summary>
    public SystemMetrics Read()
    {
        _query.Collect();
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        Kernel32Native.GlobalMemoryStatusEx(ref memory);
        Kernel32Native.K32GetPerformanceInfo(out var perf, (uint)Marshal.SizeOf<PerformanceInformation>());
        var page = (long)perf.PageSize;
        var total = (long)memory.TotalPhys;
        var available = (long)memory.AvailPhys;

        var cores = Array(_cores)
            .Where(kv => !kv.Key.Contains("_Total", StringComparison.Ordinal))
            .Select(kv => (Order: CoreOrder(kv.Key), Value: ClampPercent(kv.Value)))
            .OrderBy(c => c.Order.Group).ThenBy(c => c.Order.Index)
            .Select(c => c.Value).ToList();

        var read = ToMap(Array(_diskRead, true));
        var write = ToMap(Array(_diskWrite, true));
        var disks = Array(_diskIdle)
            .Where(kv => kv.Key != "_Total")
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new DiskSample(kv.Key, ClampPercent(100 - kv.Value),
                read.GetValueOrDefault(kv.Key), write.GetValueOrDefault(kv.Key)))
            .ToList();

        var sent = ToMap(Array(_netSent, true));
        var received = ToMap(Array(_netReceived, true));
        var nets = sent.Keys.Union(received.Keys)
            .Select(n => new NetSample(n, sent.GetValueOrDefault(n), received.GetValueOrDefault(n)))
            .ToList();

        VirtualPcs = ReadGuests();
        return new SystemMetrics(
            total, total - available, available,
            (long)perf.CommitTotal * page, (long)perf.CommitLimit * page, (long)perf.SystemCache * page,
            (long)Array(_compressed, true).Sum(kv => kv.Value),
            ClampPercent(Value(_cpu)), cores,
            Value(_frequency) * Value(_performance) / 100 / 1000,
            TimeSpan.FromMilliseconds(Environment.TickCount64),
            disks, nets, ReadGpu()!);
    }

    /// <summary>
    /// The GPU: each engine's use summed over processes, the busiest engine of each type, the
    /// busiest engine overall as the GPU's figure, and adapter memory. Null without a GPU.
    /// </summary>
    private GpuSample? ReadGpu()
    {
        if (_gpuDedicatedTotal is not { } dedicatedTotal)
        {
            GpuByPid = new Dictionary<int, double>();
            return null;
        }
        var engines = new Dictionary<string, (string Type, double Sum)>();
        var byPidEngine = new Dictionary<(int Pid, string Engine), double>();
        foreach (var (name, value) in Array(_gpuEngine))
        {
            if (EngineInstance.Match(name) is not { Success: true } m) continue;
            var pid = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var engine = m.Groups[2].Value;
            engines[engine] = (m.Groups[3].Value, engines.GetValueOrDefault(engine).Sum + value);
            byPidEngine[(pid, engine)] = byPidEngine.GetValueOrDefault((pid, engine)) + value;
        }
        GpuByPid = byPidEngine.GroupBy(kv => kv.Key.Pid)
            .ToDictionary(g => g.Key, g => ClampPercent(g.Max(kv => kv.Value)));
        var types = engines.Values.GroupBy(e => e.Type)
            .Select(g => new GpuEngineUsage(g.Key, ClampPercent(g.Max(e => e.Sum))))
            .OrderBy(e => e.EngineType, StringComparer.Ordinal)
            .ToList();
        return new GpuSample(
            types.Count > 0 ? types.Max(e => e.Percent) : 0,
            (long)Array(_gpuDedicated, true).Sum(kv => kv.Value), dedicatedTotal,
            (long)Array(_gpuShared, true).Sum(kv => kv.Value), GpuTemperature())
        {
            Engines = types,
        };
    }

    /// <summary>
    /// Running guests by name, then each installed guest with no running partition of its name at
    /// 0 bytes; keyed virtualpc#name#n (n counts repeated names).
    /// </summary>
    private List<VirtualPcUsage> ReadGuests()
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var guests = new List<VirtualPcUsage>();
        void Add(string name, long bytes)
        {
            var n = seen.GetValueOrDefault(name);
            seen[name] = n + 1;
            guests.Add(new VirtualPcUsage($"virtualpc#{name}#{n}", name, bytes));
        }
        foreach (var (name, pages) in Array(_guestPages, true))
            if (name != "_Total") Add(name, (long)pages * GuestPageBytes);
        // Taken before the installed ones are added, so two switched-off guests of one name both show.
        var running = seen.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in _installedGuests.Where(g => !running.Contains(g))) Add(name, 0);
        return guests;
    }

    private double Value(PdhCounter? counter) =>
        counter is not null && _query.TryGetDouble(counter, out var v) ? v : 0;

    private List<KeyValuePair<string, double>> Array(PdhCounter? counter, bool noScale = false) =>
        counter is null ? [] : _query.GetArray(counter, noScale);

    private static Dictionary<string, double> ToMap(List<KeyValuePair<string, double>> values)
    {
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (k, v) in values) map[k] = map.GetValueOrDefault(k) + v;
        return map;
    }

    /// <summary>A Processor Information instance "group,index" as numbers.</summary>
    private static (int Group, int Index) CoreOrder(string instance)
    {
        var parts = instance.Split(',');
        return parts.Length == 2 && int.TryParse(parts[0], out var g) && int.TryParse(parts[1], out var i) ? (g, i) : (int.MaxValue, int.MaxValue);
    }

    /// <summary>Closes the counters and the GPU adapter.</summary>
    public void Dispose()
    {
        _query.Dispose();
        if (_gpuAdapter is { } adapter) D3DKMTCloseAdapter(adapter);
    }

    // ---------------------------------------------------------------- Hyper-V

    /// <summary>The installed guests' names; empty without Hyper-V or where this user may not read them.</summary>
    private static List<string> InstalledGuests()
    {
        var names = new List<string>();
        try
        {
            // The host itself is also an Msvm_ComputerSystem, under another caption.
            using var searcher = new ManagementObjectSearcher(@"root\virtualization\v2",
                "SELECT ElementName FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine'");
            using var guests = searcher.Get();
            foreach (var guest in guests)
                using (guest)
                {
                    if (guest["ElementName"] is string name) names.Add(name);
                }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            names.Clear();
        }
        return names;
    }

    // ---------------------------------------------------------------- DXGI

    private const uint DxgiAdapterFlagSoftware = 2;
    /// <summary>IDXGIFactory1::EnumAdapters1 and IDXGIAdapter1::GetDesc1 vtable slots.</summary>
    private const int EnumAdapters1Slot = 12, GetDesc1Slot = 10;
    private static readonly Guid IidDxgiFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(in Guid iid, out nint factory);

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint Low;
        public int High;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DxgiAdapterDesc1
    {
        public fixed char Description[128];
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// The hardware adapters' dedicated memory together; null when there is none.
    /// <paramref name="luid"/> is the first hardware adapter's.
    /// </summary>
    private static unsafe long? DedicatedVideoMemory(out Luid luid)
    {
        luid = default;
        try
        {
            if (CreateDXGIFactory1(IidDxgiFactory1, out var factory) < 0) return null;
            try
            {
                long? total = null;
                var enumAdapters = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(nint**)factory)[EnumAdapters1Slot];
                nint adapter;
                for (uint i = 0; enumAdapters(factory, i, &adapter) >= 0; i++)
                {
                    try
                    {
                        var getDesc = (delegate* unmanaged[Stdcall]<nint, DxgiAdapterDesc1*, int>)(*(nint**)adapter)[GetDesc1Slot];
                        DxgiAdapterDesc1 desc;
                        if (getDesc(adapter, &desc) >= 0 && (desc.Flags & DxgiAdapterFlagSoftware) == 0)
                        {
                            if (total is null) luid = new Luid { Low = desc.LuidLow, High = desc.LuidHigh };
                            total = (total ?? 0) + (long)desc.DedicatedVideoMemory;
                        }
                    }
                    finally
                    {
                        Marshal.Release(adapter);
                    }
                }
                return total;
            }
            finally
            {
                Marshal.Release(factory);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- D3DKMT

    /// <summary>KMTQAITYPE_ADAPTERPERFDATA.</summary>
    private const int KmtQaiTypeAdapterPerfData = 62;

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtOpenAdapterFromLuid
    {
        public Luid AdapterLuid;
        public uint Adapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct D3dkmtQueryAdapterInfo
    {
        public uint Adapter;
        public int Type;
        public void* PrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtAdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOc, MemoryBandwidth, PcieBandwidth;
        /// <summary>Temperature is in tenths of a degree Celsius; 0 when not reported.</summary>
        public uint FanRpm, Power, Temperature;
        public byte PowerStateOverride;
    }

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTOpenAdapterFromLuid(ref D3dkmtOpenAdapterFromLuid open);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTQueryAdapterInfo(ref D3dkmtQueryAdapterInfo query);

    /// <summary>Takes a D3DKMT_CLOSEADAPTER, which holds only the handle.</summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTCloseAdapter(in uint adapter);

    /// <summary>The adapter's D3DKMT handle; null when it can't be opened.</summary>
    private static uint? OpenAdapter(Luid luid)
    {
        try
        {
            var open = new D3dkmtOpenAdapterFromLuid { AdapterLuid = luid };
            return D3DKMTOpenAdapterFromLuid(ref open) == 0 ? open.Adapter : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The adapter's temperature in degrees Celsius; null when the query fails or none is reported.</summary>
    private unsafe double? GpuTemperature()
    {
        if (_gpuAdapter is not { } adapter) return null;
        D3dkmtAdapterPerfData perf = default;
        var query = new D3dkmtQueryAdapterInfo
        {
            Adapter = adapter,
            Type = KmtQaiTypeAdapterPerfData,
            PrivateDriverData = &perf,
            PrivateDriverDataSize = (uint)sizeof(D3dkmtAdapterPerfData),
        };
        return D3DKMTQueryAdapterInfo(ref query) == 0 && perf.Temperature > 0 ? perf.Temperature / 10.0 : null;
    }
}
