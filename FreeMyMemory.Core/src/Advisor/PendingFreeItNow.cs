/*
 * Holds at most one pending request to show the Free it now dialog, stored as the UTC time it was
 * made, and resolves it on a later reading pass. Request starts or restarts the clock and Cancel
 * drops it. Poll keeps the request waiting, lets it expire or consumes it, so each request yields
 * at most one true.
 */
using System;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// The question "a triggered Free it now waits for the read to be ready".
/// This is the promise the request makes: the click must not be silence.
///
/// Three rules that a boolean would get wrong: a question too old is
/// stale, so it starts when the fire happens, not when the dialog opens;
/// a read that is not ready leaves the question waiting; and settling the
/// same question twice must never yield a second call, so it is consumed
/// on the first shot.
/// </summary>
public sealed class PendingFreeItNow
{
    /// <summary>
    /// How long the question waits on a fire before it goes stale: two
    /// minutes. A dialog that turns up later than that is a nag, not an
    /// offer.
    /// </summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Null means nothing is pending. A second Request before resolution overwrites the time, so
    /// the expiry counts from the latest one.
    /// </summary>
    private DateTime? _sinceUtc;

    public void Request(DateTime nowUtc) => _sinceUtc = nowUtc;

    public void Cancel() => _sinceUtc = null;

    /// <summary>
    /// One reading of the question (called on the reading pass, so the
    /// expiry holds with no window open). A fresh read whose ready was
    /// true is the moment the recommendation exists, and it lands at the
    /// click's place behind the same front as a live fire, so a
    /// question the window has not asked yet still lands on the dialog.
    /// </summary>
    public bool Poll(bool ready, bool homeOnScreen, DateTime nowUtc)
    {
        if (_sinceUtc is not { } since)
        {
            return false;
        }

        // The expiry is strict: a request at 10:00:00 is still live when polled at 10:02:00 and
        // gone just after. A poll time before the request never expires it.
        if (nowUtc - since > Expiry)
        {
            _sinceUtc = null;
            return false;
        }

        if (!ready)
        {
            return false;
        }

        // The request is consumed once ready, even when home is not on screen. A ready read off
        // screen returns false, and the request does not come back.
        _sinceUtc = null;
        return homeOnScreen;
    }
}
