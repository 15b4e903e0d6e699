/*
 * Builds every service of the demo run from one fictional PC. A single DemoPc answers the process,
 * service, startup and restore-point calls, so a close frees memory in the next snapshot and in
 * Free it now's measurement. The undo store lives in memory, seeded from the demo's records; the
 * sampler ticks on the PC's snapshots with histories seeded from the demo data. The growth watch
 * is fed the demo's growth seed before the first tick, so the growing tab already reads as growing
 * at launch; Dispose undoes that wiring.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Core.Demo;

/// <summary>The whole fictional PC behind <c>--demo</c>; nothing here reads or touches the real machine.</summary>
public sealed class DemoComposition : IDisposable
{
    /// <summary>Five minutes of one-second history, enough for every span the Performance page draws.</summary>
    const int HistoryPoints = 300;

    public DemoComposition(DateTime origin, Catalog catalog, Func<ProtectionLevel> protection, TimeSpan refresh)
    {
        Pc = new DemoPc(origin);
        Rater = new Rater(catalog);
        Signatures = new DemoSignatures();
        Services = Pc;
        ServiceCache = new ServiceListCache(Pc.List, TimeSpan.FromSeconds(5));
        ItemRater = new ItemRater(Rater, Signatures, Pc.WindowCounts, () => ServiceCache.Current);
        Startup = Pc;
        Store = TurnedOffStore.InMemory(DemoData.TurnedOff(origin), DemoData.UserSid);
        RestorePoints = Pc;
        Actions = new ActionService(Pc, Pc, Store, Pc, ItemRater, catalog, protection, Pc, Pc.Sample,
                                    isAdmin: () => true);
        Metrics = new MetricsSampler(refresh, Pc.Snapshot, DemoData.History(origin, HistoryPoints), DemoData.CommandLine);
        Foreground = new DemoForeground();
        InUse = new InUseMonitor(Foreground.LastForegroundUtc, Pc.Activity, DemoData.Cores);
        HiddenCopies = new HiddenCopyMonitor(
            commandLine: id => DemoData.CommandLine(id)!,
            freshCommandLine: id => DemoData.CommandLine(id)!,
            folders: DemoData.Folders,
            name: p => DisplayNames.Default.For(catalog.FindProcess(p.ExeName), p.Path, p.ExeName),
            readTcp: () => [],
            watching: () => InUse.Watching,
            processorCount: DemoData.Cores);
        Growth = new GrowthWatch(() => true);
        foreach (var s in DemoData.GrowthSeed(origin)) Growth.Observe(s);
        Metrics.SnapshotReady += Growth.Observe;
    }

    /// <summary>The fictional PC every service below acts on.</summary>
    public DemoPc Pc { get; }
    public Rater Rater { get; }
    public ISignatureChecker Signatures { get; }
    public IServiceRepository Services { get; }
    public ServiceListCache ServiceCache { get; }
    public ItemRater ItemRater { get; }
    public IStartupRepository Startup { get; }
    public TurnedOffStore Store { get; }
    public IRestorePointService RestorePoints { get; }
    public ActionService Actions { get; }
    /// <summary>Ticks on the PC's snapshots; not started here.</summary>
    public MetricsSampler Metrics { get; }
    public IForegroundSource Foreground { get; }
    public InUseMonitor InUse { get; }
    public HiddenCopyMonitor HiddenCopies { get; }
    public GrowthWatch Growth { get; }
    public IStartWithWindows StartWithWindows { get; } = new DemoStartWithWindows();

    /// <summary>Answers Safe Mode's commands as the demo's boot configuration does.</summary>
    public Func<SafeModeCommand, Task<(int Code, string Output)>> SafeModeRunner { get; } =
        async c => await DemoData.SafeModeRunner(c);

    /// <summary>The PC's used memory now, after whatever was closed.</summary>
    public Task<long> ReadUsedBytesAsync() => Task.FromResult(Pc.UsedBytes());

    /// <summary>Undoes the wiring; the sampler may already be disposed by the host.</summary>
    public void Dispose()
    {
        Metrics.SnapshotReady -= Growth.Observe;
        Metrics.Dispose();
    }
}
