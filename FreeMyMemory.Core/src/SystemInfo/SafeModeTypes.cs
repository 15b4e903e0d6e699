/*
 * Safe Mode's vocabulary: the kinds of Safe Mode, what blocks entering it on this PC, how an
 * attempt ended, the remembered request, one bcdedit call, the memory the flow keeps its request
 * in, and what the start-up check found.
 */
namespace FreeMyMemory.Core.SystemInfo;

/// <summary>Safe Mode with only the essentials, or with networking; stored by name.</summary>
public enum SafeModeKind
{
    Minimal,
    Network,
}

/// <summary>What stops Safe Mode on this PC.</summary>
public enum SafeModeBlocker
{
    None,
    InCloudFolder,
    OnNetworkShare,
    UpdatesWaiting,
}

/// <summary>How a request to enter Safe Mode ended.</summary>
public enum SafeModeOutcome
{
    Started,
    Cancelled,
    Failed,
    NeedsAdmin,
    InCloudFolder,
    OnNetworkShare,
    UpdatesWaiting,
}

/// <summary>A requested Safe Mode restart: when, on which boot, and which kind.</summary>
public sealed record SafeModeAttempt(DateTime RequestedUtc, DateTime BootUtc, SafeModeKind Kind);

/// <summary>One bcdedit call for the command runner, or, with Tool "shutdown", the restart that follows.</summary>
public sealed record SafeModeCommand(string Args, string Tool = "bcdedit");

/// <summary>Where the Safe Mode flow keeps its pending request.</summary>
public interface ISafeModeMemory
{
    /// <summary>The requested Safe Mode restart not settled yet.</summary>
    SafeModeAttempt? Pending { get; set; }

    /// <summary>The boot on which waiting updates were last seen.</summary>
    DateTime? UpdatesWaitingSeenBootUtc { get; set; }
}

/// <summary>What the start-up check tells of a pending Safe Mode request.</summary>
public enum SafeModeNotice
{
    NotYet,
    Arrived,
    Missed,
    Unknown,
}

/// <summary>The start-with-Windows entry.</summary>
public interface IStartWithWindows
{
    /// <summary>True when the entry exists.</summary>
    bool IsEnabled();

    /// <summary>Creates the entry for this copy.</summary>
    void Enable();

    /// <summary>Removes the entry.</summary>
    void Disable();

    /// <summary>True when the entry exists but starts another copy.</summary>
    bool PointsElsewhere();

    /// <summary>Repoints the entry at this copy and returns the old target.</summary>
    string? UpdatePath();

    /// <summary>Puts back the target <see cref="UpdatePath"/> returned.</summary>
    void RestorePath(string? previous);
}
