/*
 * Drives entering and leaving Safe Mode and cleanup of stale entries, from facts fixed when the
 * flow is built plus injected dialogs, text, a command runner, a readiness check, an optional
 * memory and clocks. EnterAsync runs in a fixed order: the Safe Mode check, location blockers,
 * bookkeeping of waiting updates across boots, the admin check, up to two confirmations, recording
 * the pending attempt, the launch, and forgetting the attempt if the launch failed. LeaveAsync and
 * CleanUpAsync only check state and admin before handing off to SafeModeService. Writes to the
 * memory are optional and never throw.
 */
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// The Settings tab's Safe Mode rows in words the page-logic tests can reach: the dialog that names the
/// consequences, the guard that says no to a second entry, the confirmation on the way out, and the word "started"
/// instead of "succeeded". Every process launch stays behind the runner delegate.
/// </summary>
public sealed class SafeModeFlow
{
    /// <summary>The localised strings of the confirmation dialogs: one per entry kind, and one for leaving.</summary>
    public const string ConfirmMinimalKey = "SafeMode_Confirm_Minimal";
    public const string ConfirmNetworkKey = "SafeMode_Confirm_Network";
    public const string ConfirmLeaveKey = "SafeMode_Confirm_Leave";

    /// <summary>The confirmation asked before the consequences dialog when Windows updates are still waiting on a
    /// restart. Answering yes leads to the consequences dialog rather than to the restart.</summary>
    public const string UpdatesStuckKey = "SafeMode_UpdatesStuck_Confirm";

    private readonly bool _isAdmin;
    private readonly bool _inSafeMode;
    /// <summary>
    /// A false answer from this dialog delegate ends a flow as Cancelled.
    /// </summary>
    private readonly Func<string, Task<bool>> _confirm;
    private readonly Func<string, string> _text;
    private readonly Func<SafeModeCommand, Task<(int Code, string Output)>> _runner;
    private readonly Func<SafeModeKind, SafeModeBlocker> _readiness;
    /// <summary>
    /// When this is null, nothing is remembered across boots and the updates guard never lets an
    /// entry past.
    /// </summary>
    private readonly ISafeModeMemory? _memory;
    /// <summary>
    /// Both clocks can be injected so tests can fake a restart between two calls.
    /// </summary>
    private readonly Func<DateTime> _bootUtc;
    private readonly Func<DateTime> _nowUtc;

    /// <summary>Where the restarted app continues: the Settings page's Safe Mode tab.</summary>
    public const string RelaunchPage = "settings";
    public const string RelaunchTab = "safemode";

    /// <summary>
    /// The dialog, text and runner delegates are required and throw on null; the rest fall back to
    /// defaults.
    /// </summary>
    public SafeModeFlow(
        bool isAdmin,
        bool inSafeMode,
        Func<string, Task<bool>> confirm,
        Func<string, string> text,
        Func<SafeModeCommand, Task<(int Code, string Output)>> runner,
        Func<SafeModeKind, SafeModeBlocker>? readiness = null,
        ISafeModeMemory? memory = null,
        Func<DateTime>? bootUtc = null,
        Func<DateTime>? nowUtc = null)
    {
        _memory = memory;
        _bootUtc = bootUtc ?? SafeModeAttempts.CurrentBootUtc;
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        _isAdmin = isAdmin;
        _inSafeMode = inSafeMode;
        _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        // Without a readiness check nothing blocks an entry.
        _readiness = readiness ?? (_ => SafeModeBlocker.None);
    }

    /// <summary>The Safe Mode banner shows only inside Safe Mode.</summary>
    public static bool ShowBanner(bool inSafeMode) => inSafeMode;

    /// <summary>The consequences dialog for the chosen kind of entry.</summary>
    public static string ConfirmKey(SafeModeKind kind) =>
        kind == SafeModeKind.Network ? ConfirmNetworkKey : ConfirmMinimalKey;

    /// <summary>Entering is possible only outside Safe Mode.</summary>
    public bool CanEnter => !_inSafeMode;

    /// <summary>Cleaning up stale entries is offered only outside Safe Mode.</summary>
    public bool CanCleanUp => !_inSafeMode;

    /// <summary>Checks what blocks the entry, then asks for the consequences and, on yes, starts the restart into
    /// Safe Mode. The attempt is remembered before the launch and forgotten again when the launch did not start.</summary>
    public async Task<SafeModeOutcome> EnterAsync(SafeModeKind kind)
    {
        // Inside Safe Mode an entry fails at once, without asking anything.
        if (!CanEnter) return SafeModeOutcome.Failed;
        var blocker = _readiness(kind);
        // Location blockers return before the admin check, so a non-admin user still learns about
        // them.
        if (blocker == SafeModeBlocker.InCloudFolder) return SafeModeOutcome.InCloudFolder;
        if (blocker == SafeModeBlocker.OnNetworkShare) return SafeModeOutcome.OnNetworkShare;
        var updatesWaiting = false;
        if (blocker == SafeModeBlocker.UpdatesWaiting)
        {
            var boot = _bootUtc();
            var waitingSeen = _memory?.UpdatesWaitingSeenBootUtc;
            // The entry goes ahead only when SafeModeAttempts.RestartedSince reports a restart
            // between the first sighting and the current boot.
            if (waitingSeen is { } seen && SafeModeAttempts.RestartedSince(seen, boot))
            {
                // The waiting updates were seen before a restart since then: go on, but ask first.
                updatesWaiting = true;
            }
            else
            {
                // The first sighting is remembered against this boot; until a restart the entry stops here.
                if (waitingSeen is null) Remember(m => m.UpdatesWaitingSeenBootUtc = boot);
                // Repeated tries before a restart keep returning here without overwriting the
                // first sighting.
                return SafeModeOutcome.UpdatesWaiting;
            }
        }
        else if (_memory?.UpdatesWaitingSeenBootUtc is not null)
        {
            // Once updates stop blocking, the sighting is cleared, so waiting updates seen later
            // start the guard over.
            Remember(m => m.UpdatesWaitingSeenBootUtc = null);
        }

        // This check comes after the sighting bookkeeping, so the sighting is recorded even for
        // non-admins.
        if (!_isAdmin) return SafeModeOutcome.NeedsAdmin;
        // The updates question comes before the consequences dialog; a no to either returns
        // Cancelled with nothing pending.
        if (updatesWaiting && !await _confirm(_text(UpdatesStuckKey)).ConfigureAwait(false))
            return SafeModeOutcome.Cancelled;

        if (!await _confirm(_text(ConfirmKey(kind))).ConfigureAwait(false)) return SafeModeOutcome.Cancelled;

        // The attempt is stored with the current time, the current boot and the kind before the
        // launch.
        Remember(m => m.Pending = new SafeModeAttempt(_nowUtc(), _bootUtc(), kind));
        bool launched;
        try
        {
            launched = await SafeModeService.EnterAsync(kind, _runner).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // An exception from the launch counts the same as a launch that did not start.
            launched = false;
        }
        // A launch that did not start leaves nothing pending.
        if (!launched) Remember(m => m.Pending = null);
        return launched ? SafeModeOutcome.Started : SafeModeOutcome.Failed;
    }

    /// <summary>Never throws: a memory that cannot be written must not stop the entry.</summary>
    private void Remember(Action<ISafeModeMemory> change)
    {
        if (_memory is null) return;
        // Any exception from the memory is swallowed, so a failed write neither stops nor fails
        // the flow.
        try { change(_memory); } catch (Exception) { }
    }

    /// <summary>Leaves Safe Mode after a confirmation; only inside Safe Mode and only as administrator.</summary>
    public async Task<SafeModeOutcome> LeaveAsync()
    {
        // Outside Safe Mode, leaving fails before the admin check; nothing in the memory is
        // touched on the way out.
        if (!_inSafeMode) return SafeModeOutcome.Failed;
        if (!_isAdmin) return SafeModeOutcome.NeedsAdmin;
        if (!await _confirm(_text(ConfirmLeaveKey)).ConfigureAwait(false))
            return SafeModeOutcome.Cancelled;

        return await SafeModeService.RunAsync(SafeModeService.LeaveCommands(), _runner).ConfigureAwait(false)
            ? SafeModeOutcome.Started
            : SafeModeOutcome.Failed;
    }

    /// <summary>The number of stale entries cleaned up, or null when not running as administrator.</summary>
    public async Task<int?> CleanUpAsync()
    {
        // Null tells the caller it needs admin, which is different from zero entries cleaned.
        if (!_isAdmin) return null;
        // The flow's own admin and Safe Mode flags are passed along to the service.
        return await SafeModeService.CleanupStaleEntriesAsync(_runner, _isAdmin, _inSafeMode).ConfigureAwait(false);
    }
}
