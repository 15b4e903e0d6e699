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

    /// <summary>Builds the PC for <paramref name="origin"/>, with the host's catalog, live protection level and refresh.</summary>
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
    /// <summary>Rates over the catalog.</summary>
    public Rater Rater { get; }
    /// <summary>Nothing on the demo PC is Microsoft-signed.</summary>
    public ISignatureChecker Signatures { get; }
    /// <summary>The PC's services.</summary>
    public IServiceRepository Services { get; }
    /// <summary>The PC's service list, loaded on first read.</summary>
    public ServiceListCache ServiceCache { get; }
    /// <summary>Rates the PC's items, with its windows and services.</summary>
    public ItemRater ItemRater { get; }
    /// <summary>The PC's startup entries.</summary>
    public IStartupRepository Startup { get; }
    /// <summary>The undo records, in memory, seeded with the demo's.</summary>
    public TurnedOffStore Store { get; }
    /// <summary>Always creates the restore point.</summary>
    public IRestorePointService RestorePoints { get; }
    /// <summary>Every action, on the PC.</summary>
    public ActionService Actions { get; }
    /// <summary>Ticks on the PC's snapshots; not started here.</summary>
    public MetricsSampler Metrics { get; }
    /// <summary>No app has been in front.</summary>
    public IForegroundSource Foreground { get; }
    /// <summary>In-use watching, with the PC's sound.</summary>
    public InUseMonitor InUse { get; }
    /// <summary>The PC's hidden browser copies, with no TCP rows.</summary>
    public HiddenCopyMonitor HiddenCopies { get; }
    /// <summary>Always watching; seeded so the growing tab reads as growing at launch.</summary>
    public GrowthWatch Growth { get; }
    /// <summary>Start with Windows, in memory.</summary>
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
