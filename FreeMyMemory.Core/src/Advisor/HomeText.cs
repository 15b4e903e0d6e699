/*
 * Turns a HomeAdvice and a metrics snapshot into resource keys plus the numbers they format, so
 * each front end only localizes. The status, hint and open-apps lines each pick one key through a
 * fixed order of checks. The hint carries the rounded memory percent from MemoryPercent, while the
 * open-apps line decides on HomeAdvisor's unrounded percent and busy threshold. The remaining
 * helpers derive the display name, the busiest disk's load and the gpu pill key.
 */
using System;
using System.Linq;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Home's hint line as a resource key plus the values it formats — the
/// memory percent and, for the biggest-helper hint, the app's name — so the
/// view localizes it at its edge.
/// </summary>
public sealed record HintChoice(string Key, int MemoryPercent, string AppName);

/// <summary>
/// Home's presentation pick logic (status word, hint line, open-apps line,
/// stat pills, display names) as resource keys, so the pick is tested once
/// and each front end localizes the keys without re-deriving them from raw
/// numbers.
/// </summary>
public static class HomeText
{
    /// <summary>
    /// StatusKey picks among the three status keys, and Hint picks among the hint keys in the order
    /// of its checks.
    /// </summary>
    public const string StatusRelaxed = "Home_Status_Relaxed";
    public const string StatusBusy = "Home_Status_Busy";
    public const string StatusStruggling = "Home_Status_Struggling";
    public const string HintBiggest = "Home_Hint_Biggest";
    public const string HintAllClear = "Home_Hint_AllClear";
    public const string HintNothingSafe = "Home_Hint_NothingSafe";
    public const string HintCalm = "Home_Hint_Calm";
    public const string HintChecking = "Home_Hint_Checking";
    public const string PillGpu = "Home_Pill_Gpu";
    public const string PillGpuTemp = "Home_Pill_GpuTemp";
    public const string OpenAppsMore = "Home_OpenApps_More";
    public const string OpenAppsPlenty = "Home_OpenApps_Plenty";
    public const string OpenAppsPlentyShort = "Home_OpenApps_PlentyShort";
    public const string FreeableNone = "Home_Freeable_None";
    public const string RowInUse = "Row_InUse";
    public const string RowInUseTooltip = "Row_InUse_Tooltip";
    public const string RowCloseItYourself = "Row_CloseItYourself";
    public const string RowConsoleHost = "Row_ConsoleHost";
    public const string PillCpu = "Home_Pill_Cpu";
    public const string PillDisk = "Home_Pill_Disk";
    public const string MetersLabel = "Home_Meters_Label";
    public const string MeterCpuHelp = "Home_Meter_Cpu_Help";
    public const string MeterDiskHelp = "Home_Meter_Disk_Help";
    public const string MeterGpuHelp = "Home_Meter_Gpu_Help";

    /// <summary>True when closing nothing would free any memory.</summary>
    public static bool NothingToFree(long freeableBytes) => freeableBytes <= 0;

    /// <summary>Whether Home shows the nothing-to-free line: nothing freeable,
    /// nothing else to close, and no callout already explaining it.</summary>
    public static bool NothingToFreeShown(bool nothingToFree, int canCloseCount, bool calloutShown = false) =>
        nothingToFree && canCloseCount == 0 && !calloutShown;

    /// <summary>Home's open-apps line key and the bytes it shows: under the busy
    /// memory line, the plenty line (its short form when a callout shows,
    /// something can still close, or the check is running); otherwise the open
    /// apps' memory not counted as freeable, or null when there's none.</summary>
    public static (string Key, long Bytes)? OpenAppsLine(HomeAdvice advice, SystemMetrics m, bool calloutShown, int canCloseCount = 0, bool checking = false)
    {
        ArgumentNullException.ThrowIfNull(advice);
        ArgumentNullException.ThrowIfNull(m);

        // The unrounded percent decides the branch, so 69.6 still gets a plenty line even though
        // MemoryPercent shows it as 70.
        var exactPct = HomeAdvisor.MemoryPercentExact(m);
        if (exactPct < HomeAdvisor.BusyMemory)
            return ((calloutShown || canCloseCount > 0) || checking
                ? OpenAppsPlentyShort : OpenAppsPlenty, 0);

        // At or above the busy line, null comes back when no open memory is left outside the
        // freeable total.
        return advice.OpenAppsBytes > 0 ? (OpenAppsMore, advice.OpenAppsBytes) : null;
    }

    /// <summary>
    /// Any value other than Relaxed or Busy falls to the struggling key.
    /// </summary>
    public static string StatusKey(PcStatus status) => status switch
    {
        PcStatus.Relaxed  => StatusRelaxed,
        PcStatus.Busy     => StatusBusy,
        _                 => StatusStruggling,
    };

    /// <summary>
    /// Memory percent as the view shows it: rounded away from zero and
    /// clamped to 0–100; 0 on a zeroed snapshot.
    /// </summary>
    public static int MemoryPercent(SystemMetrics m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Away-from-zero rounding makes 68.5 show as 69 where default rounding would give 68; the
        // clamp holds the result at 100 if used exceeds total.
        return m.TotalBytes <= 0
            ? 0
            : (int)Math.Clamp(
                Math.Round((double)m.UsedBytes / m.TotalBytes * 100.0, MidpointRounding.AwayFromZero),
                0, 100);
    }

    /// <summary>The row label's name, from the group's knowledge entry, root
    /// path and exe name.</summary>
    public static string DisplayName(RatedGroup g)
    {
        ArgumentNullException.ThrowIfNull(g);
        return FreeMyMemory.Core.Knowledge.DisplayNames.Default.For(g.Rating.Entry, g.Group.Root.Path, g.Group.Root.ExeName);
    }

    /// <summary>Home's hint pick: the running check first, then the biggest
    /// helper when something frees, then the calm line when something else can
    /// close or a callout shows, else all-clear when relaxed or nothing-safe
    /// otherwise.</summary>
    public static HintChoice Hint(HomeAdvice advice, SystemMetrics m, int canCloseCount = 0, bool checking = false, bool calloutShown = false)
    {
        ArgumentNullException.ThrowIfNull(advice);
        // m is not checked here; MemoryPercent throws on null. The percent is computed once and
        // carried by every choice.
        var pct = MemoryPercent(m);

        // A running check outranks everything, even a known biggest helper.
        if (checking)
            return new(HintChecking, pct, null);

        var biggest = advice.BiggestHelper;
        // Both conditions are needed, so a helper whose freeable total is zero falls through to
        // the later lines. AppName is only filled for this key and is null in every other choice.
        if (biggest is not null && advice.FreeableBytes > 0)
            return new(HintBiggest, pct, DisplayName(biggest));

        // Calm outranks the status lines, so a struggling pc with something closable, or with a
        // callout showing, gets calm rather than nothing-safe.
        if ((canCloseCount > 0) || calloutShown)
            return new(HintCalm, pct, null);

        // Busy and Struggling both end on nothing-safe here.
        return new(advice.Status is PcStatus.Relaxed ? HintAllClear : HintNothingSafe, pct, null);
    }

    /// <summary>Busiest disk's active-time percent.</summary>
    public static double DiskPercent(SystemMetrics m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // No disks gives 0; otherwise the single busiest disk's percent, not an average.
        return m.Disks.Count == 0 ? 0 : m.Disks.Max(d => d.ActivePercent);
    }

    /// <summary>The gpu pill's key: none without a sample, the temperature
    /// form when a finite reading is there, else the plain one.</summary>
    public static string? GpuPillKey(GpuSample? gpu) =>
        gpu is null ? null
        : gpu.TempC is { } t && double.IsFinite(t) ? PillGpuTemp : PillGpu;
}
