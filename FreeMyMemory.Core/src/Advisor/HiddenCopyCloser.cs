/*
 * Closes every closable hidden copy through a stop that the caller supplies, one at a time, and
 * counts each result in exactly one bucket of the tally. The stops run one after another because
 * each is awaited before the next starts. A stop that throws is counted and does not end the pass.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// What the batch Close left behind. <paramref name="Closed"/> counts the
/// hidden copies that closed successfully; <paramref name="Changed"/> counts
/// the ones that changed or had already gone away. <paramref name="FreedBytes"/>
/// sums what each stop reported as freed.
/// </summary>
public sealed record HiddenCopyCloseTally(
    int Closed,
    long FreedBytes,
    int InUse,
    int Changed,
    int Failed);

/// <summary>
/// Runs the confirmed Close across every closable hidden copy in one pass.
/// A copy that is refused stays where it is; the tally says how many.
/// </summary>
public static class HiddenCopyCloser
{
    /// <remarks>
    /// Each copy goes through the supplied single-group stop; a stop that
    /// throws is counted as failed and the pass goes on.
    /// </remarks>
    public static async Task<HiddenCopyCloseTally> CloseAllAsync(
        IEnumerable<HiddenCopy> copies,
        Func<AppGroup, Task<HiddenCopyStopResult>> stop)
    {
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(stop);
        int closed = 0, inUse = 0, changed = 0, failed = 0;
        long freed = 0;
        // ToList applies the Closable filter to the whole input once, before any stop runs.
        foreach (var copy in copies.Where(c => c.Closable).ToList())
        {
            HiddenCopyStopResult r;
            try
            {
                r = await stop(copy.Group);
            }
            catch (Exception)
            {
                // A stop that threw adds nothing to the freed total.
                failed++;
                continue;
            }
            // A negative report is clamped so it cannot lower the sum; for example, -500 adds 0.
            freed += Math.Max(0L, r.FreedBytes);
            // The refusal is checked before the outcome, so an InUse refusal counts as in use
            // whatever the outcome says. AlreadyGone counts as changed, not closed. Any other
            // outcome that is not Done is counted as failed.
            if (r.Refused == HiddenCopyRefusal.InUse) inUse++;
            else if (r.Refused == HiddenCopyRefusal.Changed
                     || r.Result.Outcome == ActionOutcome.AlreadyGone) changed++;
            else if (r.Result.Outcome == ActionOutcome.Done) closed++;
            else failed++;
        }
        return new HiddenCopyCloseTally(closed, freed, inUse, changed, failed);
    }
}
