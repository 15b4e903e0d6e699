/*
 * The advisor's small vocabularies: why a group counts as in use, the recheck's refusal before a
 * hidden copy is closed, the Home status, a group's memory growth, the Free it now phases and item
 * states, and where the last foreground app is read from.
 */
namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Why a group counts as in use. The low seven bits are the signals the tracker stamps; the
/// higher ones are verdicts made at check time.
/// </summary>
[Flags]
public enum InUseReason
{
    None = 0,
    Sound = 1 << 0,
    Microphone = 1 << 1,
    Working = 1 << 2,
    RunningTask = 1 << 3,
    Foreground = 1 << 4,
    Connected = 1 << 5,
    JustSeen = 1 << 7,
    RecentlyUsed = 1 << 8,
    BusyUnused = 1 << 9,
}

/// <summary>Why the last-moment recheck refused to close a hidden copy; None = go ahead.</summary>
public enum HiddenCopyRefusal
{
    None = 0,
    InUse,
    Changed,
}

/// <summary>The Home page's one-word verdict on the PC.</summary>
public enum PcStatus
{
    Relaxed,
    Busy,
    Struggling,
}

/// <summary>A group's memory growth: first and last bytes over the span watched.</summary>
public sealed record class Growth(long FirstBytes, long LastBytes, TimeSpan Span)
{
    /// <summary>How much the group grew.</summary>
    public long Bytes => LastBytes - FirstBytes;
}

/// <summary>Where the Free it now dialog is.</summary>
public enum FreeItNowPhase
{
    Choosing,
    Closing,
    Measuring,
    Results,
}

/// <summary>One Free it now item's state.</summary>
public enum FreeItemState
{
    /// <summary>Not closed (yet).</summary>
    Waiting,
    /// <summary>The polite close ended it, or it had already ended.</summary>
    Ended,
    /// <summary>Closed, then started again by itself; counted as a success like the other two.</summary>
    Restarted,
    /// <summary>A force stop ended it.</summary>
    Freed,
    /// <summary>Asked to close but still running, perhaps on a save prompt; force stop is offered.</summary>
    StillOpen,
    /// <summary>In use at the last check, so left open.</summary>
    InUse,
    /// <summary>Needs administrator rights.</summary>
    NeedsElevation,
    /// <summary>Its fresh rating may not be stopped at the current protection level.</summary>
    NotAllowed,
    /// <summary>The action failed; Detail says why.</summary>
    Failed,
}

/// <summary>The last foreground app other than this one, and when each pid last had the foreground.</summary>
public interface IForegroundSource
{
    /// <summary>The last foreground process other than this app; 0 = none.</summary>
    int LastExternalForegroundPid { get; }

    /// <summary>When the pid last had the foreground, or null.</summary>
    DateTime? LastForegroundUtc(int pid);
}
