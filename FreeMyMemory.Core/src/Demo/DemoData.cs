/*
 * Builds a fictional machine from one fixed table of process specs. It turns that table into the
 * same kinds of values a live reading produces: process lists, app groups, system metrics,
 * services, startup entries and remembered turn-offs. Every figure depends only on an origin
 * instant and a query instant, so the same pair always gives the same numbers, and each process's
 * pid comes from its position in the table. Callers drive the demo by choosing those two instants
 * and by passing the pids already closed and the bytes already freed. Snapshot ties processes,
 * grouping and metrics together, while GrowthSeed and History replay earlier instants.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Core.Demo;

/// <summary>
/// The fictional machine behind <c>--demo</c>.
///
/// It carries one of everything the advisor can talk about: an Edge with a growing tab, two
/// headless Edge copies whose parent is gone, a Spotify that keeps working, a Teams whose Startup
/// entry was turned off days ago, and the ordinary processes every real machine has.
///
/// Memory, CPU, GPU, disk and network move with slow waves, and the growing tab keeps growing for
/// as long as the demo runs. Same origin, same time, same numbers.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// One mebibyte, 1024 × 1024 bytes; every size in the spec table is written as a multiple of
    /// it.
    /// </summary>
    private const long MB = 1048576;

    /// <summary>The fixed instant the demo's timeline is anchored to.</summary>
    public static readonly DateTime Epoch = new(2026, 11, 2, 9, 30, 0, DateTimeKind.Utc);

    /// <summary>Since the last restart: two days, five hours, fourteen minutes.</summary>
    public static readonly TimeSpan Uptime = new(2, 5, 14, 0);

    /// <summary>
    /// A custom zone in which <paramref name="originUtc"/> reads as <see cref="ShownStart"/>,
    /// to the minute. The offset is kept within twelve hours either way.
    /// </summary>
    public static TimeZoneInfo DisplayZone(DateTime originUtc)
    {
        // Whole minutes past midnight UTC. Seconds are dropped, so the shift below is always a
        // whole number of minutes and the zone shows the start time to the minute.
        double launch = Math.Floor(originUtc.TimeOfDay.TotalMinutes);
        // Wraps the gap into −720 to +719 minutes. C#'s % keeps the sign of the left operand, so
        // the first remainder lies between −1440 and 1440, and adding 1440 makes it non-negative
        // before the 720-minute shift. Launched at 14:05 UTC: 570 − 845 = −275, and (−275 + 2160)
        // % 1440 − 720 = −275, so 14:05 minus 4 h 35 min reads 9:30. Launched at 22:00: 570 − 1320
        // = −750 becomes +690, and 22:00 plus 11 h 30 min reads 9:30 the next day.
        double shift = ((ShownStart.TotalMinutes - launch) % 1440 + 1440 + 720) % 1440 - 720;
        // The custom zone has no adjustment rules, so one offset holds for the whole run.
        return TimeZoneInfo.CreateCustomTimeZone(
            "FreeMyMemory demo", TimeSpan.FromMinutes(shift), "Demo PC", "Demo PC");
    }

    /// <summary>The time of day the demo clock shows at launch.</summary>
    public static readonly TimeSpan ShownStart = new(9, 30, 0);

    /// <summary>The folder the headless browser copies keep their profiles in.</summary>
    public const string TempFolder = "C:\\Temp";

    /// <summary>How much the growing tab's private bytes rise per minute of demo time.</summary>
    public const long GrowthBytesPerMinute = 63708681;

    /// <summary>Pids of parents that no longer exist, for the two headless browser copies.</summary>
    public const int GoneParentA = 48001;
    /// <summary>
    /// Both gone parents are at or above FirstPid, so Processes reports them as raw pids rather
    /// than reading them as table indexes. They lie far past LastPid, so IndexOf finds no spec for
    /// them and no listed process ever carries these pids.
    /// </summary>
    public const int GoneParentB = 48003;

    // The first pid of the fictional machine; every further process takes the next-but-one number.
    public const int FirstPid = 40001;
    /// <summary>
    /// Index 0 gets 40001 and index 36 gets 40073. The step of two keeps every demo pid odd, which
    /// IndexOf relies on to reverse the mapping.
    /// </summary>
    private static int PidOf(int index) => FirstPid + 2 * index;
    /// <summary>
    /// Only GrowingTab changes a process's bytes over time; Plain keeps the table value at every
    /// instant.
    /// </summary>
    private enum Kind { Plain, GrowingTab }
    // Age = how long before the demo's origin the process started. Parent = index of the parent
    // process, -1 for a root, or the pid of a parent that is already gone.
    private sealed record Spec(
        string Exe, int Parent, TimeSpan Age, long Bytes, double Cpu,
        int Windows, string? CommandLine = null, bool Critical = false, int Session = 1,
        Kind Grows = Kind.Plain,
        // How busy this process keeps the disk, read and written, in bytes per second.
        double Disk = 0,
        // GPU use across all engines, 0–100 percent of the whole GPU.
        double Gpu = 0);
    // (exe, parent index or -1 for a root, age, bytes, idle cpu, windows, command line, critical)
    private static Spec[] Build()
    {
        // Shorthand so the ages in the table read as minutes.
        TimeSpan M(double minutes) => TimeSpan.FromMinutes(minutes);
        var uptime = Uptime;
        // The order of this list matters. Each entry's index becomes its pid, and the Parent
        // fields, the pid properties below and the host indexes in Services all name positions in
        // it. Inserting or removing an entry shifts every later pid and breaks those references.
        // Entries younger than 35 minutes (Notepad, Photos, Calculator) are absent from the
        // earliest GrowthSeed snapshots.
        return new List<Spec>
        {
            new("System",     -1,    uptime, 0,      0.6, 0, Critical: true, Session: 0, Disk: 30000),
            new("Registry",    0,    uptime, 9*MB,   0,   0, Critical: true, Session: 0),
            new("Memory Compression", 0, uptime, 610*MB, 0, 0, Critical: true, Session: 0),
            new("smss.exe",    0,    uptime, 1*MB,   0, 0, Critical: true, Session: 0),
            new("csrss.exe",   3,    uptime, 2*MB,   .02, 0, Critical: true, Session: 0),
            new("wininit.exe", 3,    uptime, 2*MB,   0, 0, Critical: true, Session: 0),
            new("services.exe",5,    uptime, 7*MB,   .01, 0, Critical: true, Session: 0),
            new("lsass.exe",   5,    uptime, 11*MB,  .02, 0, Critical: true, Session: 0),
            new("csrss.exe",   3,    uptime, 3*MB,   .05, 0, Critical: true),
            new("winlogon.exe",3,    uptime, 3*MB,   0, 0, Critical: true),
            new("svchost.exe", 6,    uptime, 14*MB,  .04, 0, Session: 0),
            new("svchost.exe", 6,    uptime, 9*MB,   .02, 0, Session: 0),
            new("svchost.exe", 6,    uptime, 22*MB,  .06, 0, Session: 0, Disk: 14000),
            new("svchost.exe", 6,    uptime, 31*MB,  .03, 0, Session: 0),
            new("svchost.exe", 6,    uptime, 18*MB,  .02, 0, Session: 0),
            new("svchost.exe", 6,    uptime, 12*MB,  .01, 0, Session: 0),
            new("dwm.exe",     9,    uptime, 148*MB, 1.6, 0,                              Gpu: 1.8),
            new("MsMpEng.exe", 6,    uptime, 214*MB, .70, 0,  Session: 0, Disk: 48000),
            new("SecurityHealthService.exe", 6, uptime, 6*MB, 0, 0, Session: 0),
            new("spoolsv.exe",   6,  uptime, 12*MB,  0, 0, Session: 0),
            new("SearchIndexer.exe", 6, uptime, 46*MB, .15, 0, Session: 0, Disk: 36000),
            new("audiodg.exe", 10,   M(78), 22*MB,  .40, 0, Session: 0),
            new("sihost.exe",  10,   uptime-M(1), 9*MB, 0, 0),
            new("explorer.exe",9,    uptime-M(1), 168*MB, .30, 0, Session: 1, Disk: 3000),
            new("taskhostw.exe",10,  uptime-M(1), 8*MB, 0, 0),
            new("ctfmon.exe",  10,   uptime-M(1), 7*MB, 0, 0),
            new("StartMenuExperienceHost.exe",10,uptime-M(2),64*MB,0,0),
            new("ShellExperienceHost.exe",10,    uptime-M(2),41*MB,0,0),
            new("TextInputHost.exe",   10,       uptime-M(2),27*MB,0,0),
            new("SearchHost.exe",      10,       uptime-M(2),152*MB,0,0),
            new("RuntimeBroker.exe",   10,       uptime-M(2),11*MB,0,0),
            new("RuntimeBroker.exe",   10,       uptime-M(3),8*MB,0,0),
            new("Widgets.exe",         10,       uptime-M(3),71*MB,0,0),
            new("PhoneExperienceHost.exe",     10,  uptime-M(3),88*MB,0,0),
            new("SecurityHealthSystray.exe",  23, uptime-M(2), 4*MB, 0, 0),
            // OneDrive's sync engine uploads whatever the user saves, so it keeps the disk busy.
            new("OneDrive.exe",      23, uptime-M(2), 118*MB, .02, 0,            Disk: 6000),
            new("msedge.exe",        23, M(160), 422*MB, .05, 1, "\"msedge.exe\" --profile-directory=Default", Disk: 90000),
            new("msedge.exe",        36, M(160), 312*MB, .08, 0, "\"msedge.exe\" --type=gpu-process", Gpu: 2.8),
            new("msedge.exe",        36, M(160), 54*MB,  .01, 0, "\"msedge.exe\" --type=utility --utility-sub-type=network.mojom.NetworkService", Disk: 45000),
            new("msedge.exe",        36, M(160), 18*MB,  0,   0, "\"msedge.exe\" --type=utility --utility-sub-type=storage.mojom.StorageService"),
            new("msedge.exe",        36, M(160), 6*MB,   0,   0, "\"msedge.exe\" --type=crashpad-handler"),
            // The heavy tab: its private bytes grow by GrowthBytesPerMinute for as long as the
            // demo runs.
            new("msedge.exe",        36, M(150), 2400*MB, .04, 0, "\"msedge.exe\" --type=renderer", Grows: Kind.GrowingTab),
            new("msedge.exe",        36, M(150), 262*MB,  .01, 0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(140), 214*MB,  .01, 0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(120), 178*MB,  0,   0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(95),  151*MB,  0,   0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(60),  118*MB,  0,   0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(41),  96*MB,   0,   0, "\"msedge.exe\" --type=renderer"),
            new("msedge.exe",        36, M(160), 88*MB,   0,   0, "\"msedge.exe\" --type=renderer --extension-process"),
            // Two headless copies the user never opened, each with its own GPU process and
            // renderer, whose parent is already gone.
            new("msedge.exe", GoneParentA, M(190), 262*MB, 0, 0, "\"msedge.exe\" --headless=new --remote-debugging-port=0 --user-data-dir=C:\\Temp\\test-profile-1 about:blank"),
            new("msedge.exe", 49, M(190), 178*MB, 0, 0, "\"msedge.exe\" --type=gpu-process --headless=new"),
            new("msedge.exe", 49, M(190), 212*MB, 0, 0, "\"msedge.exe\" --type=renderer --headless=new"),
            new("msedge.exe", GoneParentB, M(125), 224*MB, 0, 0, "\"msedge.exe\" --headless=new --remote-debugging-port=0 --user-data-dir=C:\\Temp\\test-profile-2 about:blank"),
            new("msedge.exe", 52, M(125), 141*MB, 0, 0, "\"msedge.exe\" --type=gpu-process --headless=new"),
            new("msedge.exe", 52, M(125), 158*MB, 0, 0, "\"msedge.exe\" --type=renderer --headless=new"),
            // A background music player that keeps working whether the user listens or not.
            new("Spotify.exe",    23, M(80), 232*MB, .90, 1 /*Windows*/, Session: 1, Disk: 22000, Gpu: .3),
            new("Spotify.exe",    55, M(80), 141*MB, .50, 0, Session: 1),
            new("Spotify.exe",    55, M(80), 88*MB,  .20, 0, Session: 1),
            // A native desktop app with a WebView2 underneath — not browser tabs.
            new("ms-teams.exe",   23, M(175), 164*MB, .70, 1, Session: 1, Disk: 12000),
            new("msedgewebview2.exe", 58, M(175), 211*MB, .30, 0, Session: 1, Disk: 9000, Gpu: .5),
            new("msedgewebview2.exe", 59, M(175), 152*MB, .15, 0, Session: 1),
            new("msedgewebview2.exe", 59, M(175), 118*MB, .05, 0, Session: 1),
            new("msedgewebview2.exe", 59, M(175), 61*MB,  0,   0, Session: 1),
            // ── A few ordinary desktop apps under the interactive shell.
            new("Notepad.exe",   23, M(26), 48*MB,  0, 1, Session: 1),
            new("Photos.exe",           23, M(12), 308*MB, 0, 1, Session: 1),
            new("CalculatorApp.exe",    23, M(6),  36*MB,  0, 1, Session: 1),
        }.ToArray();
    }

    /// <summary>
    /// Built once when the type is initialised. Static initialisers run in textual order, so this
    /// must stay below Uptime. Placed above it, Build would read a zero Uptime, and every process
    /// that has run since boot would appear to start at the origin.
    /// </summary>
    private static readonly Spec[] Specs = Build();

    /// <summary>The full process list as the machine has it at <paramref name="at"/>: every process
    /// already started by then, minus the ones in <paramref name="closed"/>.</summary>
    public static IReadOnlyList<ProcessSample> Processes(DateTime origin, DateTime at, IReadOnlySet<int>? closed = null)
    {
        var processes = new List<ProcessSample>(Specs.Length);
        for (int i = 0; i < Specs.Length; i++)
        {
            var s = Specs[i];
            // The pid is derived from the position on every call and is not stored in the spec.
            int pid = PidOf(i);
            // The start time depends only on origin and age, not on at. A process therefore keeps
            // the same identity, pid plus start, across every snapshot taken from one origin.
            var started = origin - s.Age;
            // A process that starts after at is left out, which is how earlier snapshots lose the
            // younger apps. At origin − 30 min, Notepad (age 26 min) has not started yet.
            if (started > at) continue;
            // A null set means nothing has been closed. A closed pid stays absent at every instant
            // the caller asks about with the same set.
            if (closed?.Contains(pid) is true) continue;
            // Growth is linear in the minutes from origin to at and negative before origin. At
            // origin − 35 min the tab holds 2,516,582,400 − 2,229,803,835 = 286,778,565 bytes. It
            // reaches 2400 MB at origin and gains 637,086,810 bytes more over the next ten
            // minutes.
            long bytes = s.Grows == Kind.GrowingTab
                ? s.Bytes + (long)((at - origin).TotalMinutes * GrowthBytesPerMinute)
                : s.Bytes;
            // A negative Parent yields 0, so System reports parent pid 0. A value below FirstPid
            // is a table index, turned into that entry's pid, so Registry's 0 becomes 40001.
            // Anything else is already a pid, as for the two headless copies.
            int parent = s.Parent < 0 ? 0 : s.Parent < FirstPid ? PidOf(s.Parent) : s.Parent;
            // Both byte figures are floored at 1 MB. Only the growing tab can reach that floor,
            // more than about 39 minutes before origin. The second figure adds a sixth of the raw
            // bytes to the first.
            processes.Add(new ProcessSample(
                new ProcessIdentity(pid, started), parent, s.Exe, null,
                Math.Max(MB, bytes), Math.Max(MB, bytes) + bytes / 6,
                s.Cpu, s.Disk, s.Gpu, s.Windows, s.Session, s.Critical));
        }
        // Entries are appended in table order, so pids ascend through the list.
        return processes;
    }

    /// <summary>Every image name the fictional machine runs.</summary>
    public static IReadOnlySet<string> ExeNames { get; } =
        Specs.Select(s => s.Exe).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverses PidOf. Pids below FirstPid, even pids and pids past the last entry all give null.
    /// For example, 40073 gives (40073 − 40001) / 2 = 36, the main Edge entry.
    /// </summary>
    private static int? IndexOf(int pid)
    {
        if (pid < FirstPid || (pid - FirstPid) % 2 != 0) return null;
        var i = (pid - FirstPid) / 2;
        // The upper bound turns far-off pids such as GoneParentA, whose index would be 4000, into
        // null instead of an out-of-range access.
        return i < Specs.Length ? i : null;
    }
    /// <summary>The command line the fictional process was started with, or <c>null</c>.</summary>
    public static string? CommandLine(ProcessIdentity id) =>
        IndexOf(id.Pid) is { } i ? Specs[i].CommandLine : null;

    /// <summary>
    /// Each of these names a fixed index in Build's list: 36 for the main Edge process, 41 for the
    /// growing renderer, 49 and 52 for the headless roots, 55 for Spotify, 58 for Teams and 23 for
    /// explorer.exe. Each must move with its entry.
    /// </summary>
    public static int EdgePid => PidOf(36);
    public static int EdgeGrowingTabPid => PidOf(41);
    public static int HiddenCopyAPid => PidOf(49);
    public static int HiddenCopyBPid => PidOf(52);
    public static int SpotifyPid => PidOf(55);
    public static int TeamsPid => PidOf(58);
    public static int NotepadPid => PidOf(63);
    public static int PhotosPid => PidOf(64);
    public static int CalculatorPid => PidOf(65);
    public static int ExplorerPid => PidOf(23);
    /// <summary>
    /// With 66 entries this is PidOf(65) = 40131, the same pid as CalculatorPid.
    /// </summary>
    public static int LastPid => PidOf(Specs.Length - 1);
    /// <summary>The processes grouped under their real roots.</summary>
    public static IReadOnlyList<AppGroup> Group(IReadOnlyList<ProcessSample> processes) =>
        ProcessGrouper.Group(processes, ProcessGrouper.BrowserRoots(CommandLine));
    /// <summary>What Spotify does between ticks: it keeps working — until it is closed.</summary>
    public static ActivityReading Activity(IReadOnlySet<int>? closed = null) =>
        closed?.Contains(SpotifyPid) is true
            ? ActivityReading.Nothing
            : new ActivityReading(new Dictionary<int, double> { [SpotifyPid] = .21 }, new HashSet<int>());

    // ── System metrics ───────────────────────────────────────────────────

    public const long TotalBytes = 16L * 1024 * MB;
    /// <summary>
    /// The base share of TotalBytes in use; System moves it by at most 0.25 points either way.
    /// </summary>
    public const double MemoryPercent = 78.0;
    /// <summary>
    /// Must equal the length of CoreOffsets, since System builds one per-core value from each
    /// offset.
    /// </summary>
    public const int Cores = 8;
    /// <summary>
    /// Fixed distance of each core from the overall CPU figure.
    /// </summary>
    private static readonly double[] CoreOffsets = { -6, 4, -3, 9, -5, 2, -4, 3 };

    /// <summary>The machine's numbers at <paramref name="at"/>.</summary>
    public static SystemMetrics System(DateTime origin, DateTime at, long freedBytes = 0)
    {
        // Seconds from origin. The value is negative for the past instants that History and
        // GrowthSeed replay, which the sine waves below accept.
        double t = (at - origin).TotalSeconds;
        // CPU moves by a few points a tick.
        double cpu = Math.Round(14 + 3 * Math.Sin(t / 9) + 1.5 * Math.Sin(t / 2.3), 1);
        // Each core is the overall figure plus its offset, clamped to 0–100. At t = 0 the overall
        // figure is 14, giving 8, 18, 11, 23, 9, 16, 10 and 17. The overall figure stays between
        // 9.5 and 18.5, so with these offsets the cores stay between 3.5 and 27.5 and the clamp
        // never bites.
        var cores = CoreOffsets.Select(o => Math.Clamp(Math.Round(cpu + o, 1), 0, 100)).ToList();

        // At t = 0 this is 78% of 17,179,869,184 bytes, truncated to 13,400,297,963. The wave
        // moves it by at most a quarter point, about 42.9 million bytes.
        long used = (long)(TotalBytes * (MemoryPercent + .25 * Math.Sin(t / 40)) / 100);
        // What the tool released is gone from the machine as a whole; at least 4 GB stays in use.
        used = Math.Max(0, used - Math.Max(0, freedBytes));
        // The floor is applied after the subtraction. Freeing 10 GB from about 12.5 GB in use
        // would leave 2.5 GB, which is lifted to 4 GB, so free memory never exceeds 12 GB of the
        // 16 GB.
        used = Math.Max(used, 4L*1024*MB);
        // Disk busy time swings between 1 and 5 percent; the GPU figure on the next line swings
        // between 6 and 10.
        double diskPercent = Math.Round(3 + 2 * Math.Sin(t / 5), 1);
        double gpuPct = Math.Round(8 + 2 * Math.Sin(t / 6), 1);
        // Free memory is always TotalBytes minus used, so the two always sum to the total. The
        // uptime shown equals Uptime at origin and grows with the time since. The 3D engine always
        // reads the overall GPU figure and VideoDecode 60% of it.
        return new SystemMetrics(
            TotalBytes, used, TotalBytes - used, used + 3L*1024*MB, 32L*1024*MB,
            2253*MB, 512*MB, cpu, cores,
            3.1, Uptime + (at - origin),
            new[] { new DiskSample("0 C:", diskPercent, 180_000 + 60_000*Math.Sin(t/4), 420_000 + 90_000*Math.Sin(t/3)) },
            new[] { new NetSample("Wi-Fi", 21_000 + 9_000*Math.Sin(t/7), 96_000 + 40_000*Math.Sin(t/5)) },
            new GpuSample(gpuPct, 1229*MB, 4L*1024*MB, 356*MB, 51) { Engines =
            [
                new GpuEngineUsage("3D", gpuPct),new GpuEngineUsage("Copy", 1),
                new GpuEngineUsage("VideoDecode", Math.Round(gpuPct*.6,1)),new GpuEngineUsage("VideoProcessing", 2)
            ] });
    }

    // ── History ──────────────────────────────────────────────────────────

    /// <summary>The machine's numbers <paramref name="count"/> samples ago, oldest first.</summary>
    public static IReadOnlyList<SystemMetrics> History(DateTime origin, int count) =>
        Enumerable.Range(0, Math.Max(0, count)).Select(i => System(origin, origin.AddSeconds(i - count))).ToList();

    /// <summary>A complete snapshot at <paramref name="at"/>.</summary>
    public static MetricsSnapshot Snapshot(DateTime origin, DateTime at, IReadOnlySet<int>? closed = null, long freedBytes = 0)
    {
        // The same closed set filters the process list and, through Group, the app groups, so the
        // two always agree. freedBytes reaches only the system memory figures, never any process's
        // bytes.
        var processes = Processes(origin, at, closed:closed);
        // The virtual PC entry is the same fixed 4 GB at every instant.
        return new MetricsSnapshot(at, System(origin, at, freedBytes), processes, Group(processes))
        {
            VirtualPcs = [new VirtualPcUsage("virtualpc#Test VM#0", "Test VM", 4L*1024*MB)]
        };
    }

    /// <summary>Thirty-five minutes of snapshots before <paramref name="origin"/>, oldest first,
    /// so the growing tab already has a history when the demo starts.</summary>
    public static IEnumerable<MetricsSnapshot> GrowthSeed(DateTime origin) =>
        Enumerable.Range(1, 35).Reverse().Select(m => Snapshot(origin, origin.AddMinutes(-m)));

    // ── Services and startup ─────────────────────────────────────────────

    /// <summary>The machine's services. Every running one is hosted by a process above.</summary>
    public static IReadOnlyList<ServiceInfo> Services()
    {
        // The flag after the start type is true exactly when a host index is given, and the host
        // pid is that entry's PidOf; services without an index get neither. Indexes 10 to 15 are
        // the svchost.exe entries, 17 MsMpEng.exe, 18 SecurityHealthService.exe, 19 spoolsv.exe
        // and 20 SearchIndexer.exe. These numbers must follow Build's order.
        static ServiceInfo Svc(string name, string display, ServiceStartType start, int? hostIndex)
            => new(name, display, null, start, hostIndex is not null, hostIndex is { } i ? PidOf(i) : null, null);
        // A fresh array is built on every call, so no list is shared between callers.
        return new[]
        {
            Svc("AudioSrv",                         "Windows Audio",                                ServiceStartType.Automatic,        11),
            Svc("AudioEndpointBuilder",             "Windows Audio Endpoint Builder",               ServiceStartType.Automatic,        11),
            Svc("Spooler",                          "Print Spooler",                                ServiceStartType.Automatic,        19),
            Svc("WSearch",                          "Windows Search",                               ServiceStartType.AutomaticDelayed, 20),
            Svc("SysMain",                          "SysMain",                                      ServiceStartType.Automatic,        12),
            Svc("Themes",                           "Themes",                                       ServiceStartType.Automatic,        12),
            Svc("WpnService",                       "Windows Push Notifications System Service",    ServiceStartType.Automatic,        12),
            Svc("wuauserv",                         "Windows Update",                               ServiceStartType.Manual,           13),
            Svc("BITS",                             "Background Intelligent Transfer Service",      ServiceStartType.Manual,           13),
            Svc("W32Time",                          "Windows Time",                                 ServiceStartType.Manual,           13),
            Svc("Dnscache",                         "DNS Client",                                   ServiceStartType.Automatic,        10),
            Svc("Dhcp",                             "DHCP Client",                                  ServiceStartType.Automatic,        10),
            Svc("nsi",                              "Network Store Interface Service",              ServiceStartType.Automatic,        10),
            Svc("EventLog",                         "Windows Event Log",                            ServiceStartType.Automatic,        14),
            Svc("Schedule",                         "Task Scheduler",                               ServiceStartType.Automatic,        14),
            Svc("WlanSvc",                          "WLAN AutoConfig",                              ServiceStartType.Automatic,        15),
            Svc("bthserv",                          "Bluetooth Support Service",                    ServiceStartType.Manual,           15),
            Svc("WinDefend",                        "Microsoft Defender Antivirus Service",         ServiceStartType.Automatic,        17),
            Svc("SecurityHealthService",            "Windows Security Service",                     ServiceStartType.Manual,           18),
            Svc("DiagTrack",                        "Connected User Experiences and Telemetry",     ServiceStartType.Disabled,         null),
            Svc("XblGameSave",                      "Xbox Live Game Save",                          ServiceStartType.Manual,           null),
            Svc("Fax",                              "Fax",                                          ServiceStartType.Manual,           null),
            Svc("MapsBroker",                       "Downloaded Maps Manager",                      ServiceStartType.AutomaticDelayed, null),
            Svc("edgeupdate",                       "Microsoft Edge Update Service (edgeupdate)",   ServiceStartType.AutomaticDelayed, null),
            Svc("lfsvc",                            "Geolocation Service",                          ServiceStartType.Manual,           null),
        };
    }

    /// <summary>Teams carries a turned-off mark: the tool switched its Startup entry off four days
    /// ago, and the menu can switch it back on.</summary>
    public static IReadOnlyList<StartupEntry> StartupEntries(DateTime origin) => new[]
    {
        new StartupEntry("RunKeyUser|Spotify", StartupSource.RunKeyUser, "Spotify", "Spotify.exe --autostart --minimized", "Spotify.exe", "Spotify AB", true, null, StartupScope.PerUser, null, false, false),
        new StartupEntry("RunKeyUser|OneDrive", StartupSource.RunKeyUser, "Microsoft OneDrive", "OneDrive.exe /background", "OneDrive.exe", "Microsoft Corporation", true, null, StartupScope.PerUser, null, false, false),
        new StartupEntry("RunKeyUser|MicrosoftEdgeAutoLaunch", StartupSource.RunKeyUser, "Microsoft Edge", "msedge.exe --no-startup-window --win-session-start", "msedge.exe", "Microsoft Corporation", true, null, StartupScope.PerUser, null, false, false),
        new StartupEntry(TeamsStartupId, StartupSource.RunKeyUser, "Microsoft Teams", "ms-teams.exe --process-start-reason=StartupApp", "ms-teams.exe", "Microsoft Corporation", false, origin - TimeSpan.FromDays(4) - TimeSpan.FromHours(2), StartupScope.PerUser, null, false, false),
        new StartupEntry("RunKeyMachine|SecurityHealth", StartupSource.RunKeyMachine, "Windows Security notification icon", "%windir%\\system32\\SecurityHealthSystray.exe", "%windir%\\system32\\SecurityHealthSystray.exe", "Microsoft Corporation", true, null, StartupScope.AllUsers, null, false, false),
    };

    /// <summary>The fictional signed-in account's SID, the prefix of its remembered startup entries.</summary>
    public const string UserSid = "S-1-5-21-1000000001-1000000002-1000000003-1001";

    /// <summary>The Teams startup entry the tool turned off.</summary>
    public const string TeamsStartupId = "RunKeyUser|Microsoft Teams";

    /// <summary>What the machine REMEMBERS between restarts.</summary>
    public static IReadOnlyList<TurnedOffRecord> TurnedOff(DateTime origin) => new[]
    {
        new TurnedOffRecord(TurnedOffStore.ServiceItemId("DiagTrack"), ItemKind.Service,
            "Connected User Experiences", origin - TimeSpan.FromDays(6) - TimeSpan.FromHours(3),
            ServiceStartType.Automatic, null, null),
        new TurnedOffRecord(UserSid + "|" + TeamsStartupId, ItemKind.Startup,
            "Microsoft Teams", origin - TimeSpan.FromDays(4) - TimeSpan.FromHours(2), null, true, UserSid),
    };

    /// <summary>
    /// Answers a safe-mode command without running anything. Every call reports exit code 0, and
    /// the reply text depends only on the command's arguments.
    /// </summary>
    public static Task<(int Code, string Output)> SafeModeRunner(SafeModeCommand c)
    {
        // A null command throws ArgumentNullException before any output is chosen.
        ArgumentNullException.ThrowIfNull(c);
        // Only arguments that begin with /copy, in any letter case, get the fixed copy message.
        // Every other command gets the generic success line.
        var output = c.Args.StartsWith("/copy", StringComparison.OrdinalIgnoreCase)
            ? "The entry was successfully copied to {00000000-0000-4000-8000-000000000001}."
            : "The operation completed successfully.";
        // Returned as an already-completed task, so awaiting it finishes at once without waiting.
        return Task.FromResult((0, output));
    }

    // ── The browser tool's reading folders ───────────────────────────────
    public static BrowserFolders Folders { get; } = new(
        [TempFolder], []);
}
