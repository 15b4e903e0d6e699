/*
 * Tracks whether a Free it now dialog is open and lets at most one be open at a time. Every
 * TryOpen clears the pending request, and IsOpen stays true until the host calls Closed.
 */
using System;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// One open Free it now dialog at a time, across every origin. Without
/// it, a click could open a second dialog while a triggered one was being
/// read and held, and the new one's own read would kill the first.
///
/// The rule is the second click is a no: the reason is exactly
/// that a second dialog would kill the first's read, and a triggered one
/// can now be open while that read is still running. TryOpen therefore
/// cancels the question even when it opens nothing, because the pressed
/// button has its answer: the dialog already open belongs to it, and it
/// must not re-ask at the next fire.
/// </summary>
public sealed class FreeItNowDialogGate(PendingFreeItNow pending)
{
    private readonly PendingFreeItNow _pending = pending
        ?? throw new ArgumentNullException(nameof(pending));

    public bool IsOpen { get; private set; }

    public bool TryOpen()
    {
        // Runs before the IsOpen test, so a refused open still clears the request.
        _pending.Cancel();
        if (IsOpen)
        {
            return false;
        }

        IsOpen = true;
        return true;
    }

    public void Closed() => IsOpen = false;
}
