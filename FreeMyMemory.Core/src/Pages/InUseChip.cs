/*
 * Asks an in-use judge about one row for its chips and its busy-but-unused flag. Both methods wrap
 * the group, rating and optional console host in a RatedGroup. They skip the judge when
 * HomeAdvisor.IsOpen rejects the row, and turn any judge exception into the empty answer. Reason
 * and BusyUnused query the judge separately.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// Which InUse reasons a row shows as chips: the judge's answers, minus
/// <see cref="InUseReason.BusyUnused"/>, which a row carries as a flag of its own.
/// </summary>
public static class InUseChip
{
    /// <summary>The chips of one row: the judge's answer, minus BusyUnused.</summary>
    public static InUseReason Reason(
        AppGroup group, RatedItem rating, ProcessSample? consoleHost,
        IInUseJudge judge, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(rating);
        ArgumentNullException.ThrowIfNull(judge);

        var candidate = new RatedGroup(group, rating) { ConsoleHost = consoleHost };
        // A row that is not open gets no chips, and the judge is not called.
        if (!HomeAdvisor.IsOpen(candidate)) { return InUseReason.None; }

        try
        {
            // ANDing with the complement clears only the BusyUnused bit: an answer of X |
            // BusyUnused becomes X.
            return judge.Check(candidate, nowUtc) & ~InUseReason.BusyUnused;
        }
        catch (Exception)
        {
            // Cosmetic: a failing judge must not break the screen.
            return InUseReason.None;
        }
    }

    /// <summary>Whether the judge finds the row busy but unused.</summary>
    public static bool BusyUnused(
        AppGroup group, RatedItem rating, ProcessSample? consoleHost,
        IInUseJudge judge, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(rating);
        ArgumentNullException.ThrowIfNull(judge);

        var candidate = new RatedGroup(group, rating) { ConsoleHost = consoleHost };
        if (!HomeAdvisor.IsOpen(candidate)) { return false; }

        try
        {
            return judge.IsBusyUnused(candidate, nowUtc);
        }
        catch (Exception)
        {
            // A failing judge reads as not busy-unused, the same as a row that is not open.
            return false;
        }
    }

    /// <summary>Whether a row hides its action controls: when in use and not shown as a
    /// chip only.</summary>
    public static bool HidesActions(bool inUse, bool chipOnly) => inUse && !chipOnly;
}
