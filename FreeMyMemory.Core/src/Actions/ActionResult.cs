/*
 * What one action on a row came to, and the process-control seam that closes and stops
 * processes.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Actions;

/// <summary>How an action ended.</summary>
public enum ActionOutcome
{
    Done,
    AlreadyGone,
    StillRunning,
    NeedsAdmin,
    NotAllowedAtLevel,
    Failed,
}

/// <summary>One action's result; Detail is free text, a resource key, or "Cancelled".</summary>
public sealed record ActionResult(ActionOutcome Outcome, string? Detail = null);

/// <summary>Closing one hidden browser copy: the result, why the recheck refused, and the bytes freed.</summary>
public sealed record HiddenCopyStopResult(ActionResult Result, HiddenCopyRefusal Refused, long FreedBytes);

/// <summary>Closes and stops processes, matched by pid and start time.</summary>
public interface IProcessControl
{
    /// <summary>Asks the process's windows to close and waits up to <paramref name="wait"/> for it to exit.</summary>
    ActionOutcome PostClose(ProcessIdentity id, TimeSpan wait);

    /// <summary>Ends the process now.</summary>
    ActionOutcome Terminate(ProcessIdentity id);

    /// <summary>True while that exact process still runs.</summary>
    bool IsAlive(ProcessIdentity id);
}
