/*
 * Turns one ActionResult into a row's status line, in two steps. Describe picks a resource key, an
 * optional detail and two flags from the verb, the item kind, the outcome and whether this process
 * is elevated. Compose then resolves that key through a caller-supplied lookup. Any outcome that
 * no case handles falls through to the generic failure line.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Pages;

// Folds a click's ActionResult into the one line a row's status cell carries, so every page words the same outcome
// the same way.
/// <param name="Key">The resource key of the status line, or null when the result says nothing a row should record
/// (a cancelled request).</param>
/// <param name="Detail">Appended in brackets when present.</param>
/// <param name="StillOpen">A close was answered but the item is still running.</param>
/// <param name="OfferAdmin">Restarting as administrator may help: the action needs admin and this process is not
/// already elevated.</param>
public sealed record RowFeedback(string? Key, string? Detail, bool StillOpen, bool OfferAdmin)
{
    public static RowFeedback Describe(RowVerb verb, ItemKind kind, ActionResult r, bool elevated = false)
    {
        // A null result throws; there is no neutral line for it.
        ArgumentNullException.ThrowIfNull(r);
        // Only a close of something other than a service is reported as still open.
        bool checkable = verb == RowVerb.Close && r.Outcome == ActionOutcome.StillRunning
            && kind != ItemKind.Service;
        switch (r.Outcome)
        {
            case ActionOutcome.Done:
                // Any verb besides Close, ForceStop and KeepOff reads as turned on.
                string key = verb switch
                {
                    RowVerb.Close => kind == ItemKind.Service ? "Status_Stopped" : "Status_Closed",
                    RowVerb.ForceStop => "Status_Stopped",
                    RowVerb.KeepOff => "Status_KeptOff",
                    _ => "Status_TurnedOn"
                };
                // A blank detail is dropped so no empty brackets appear.
                return new RowFeedback(key, string.IsNullOrWhiteSpace(r.Detail) ? null : r.Detail, false, false);
            case ActionOutcome.StillRunning:
                if (checkable) return new RowFeedback("Status_StillOpen", null, true, false);
                // A still-running result that is not a close of a non-service breaks out and is
                // reported as a failure with the detail, or "StillRunning" when there is no
                // detail.
                break;
            case ActionOutcome.AlreadyGone:
                return new RowFeedback("Status_AlreadyGone", null, false, false);
            case ActionOutcome.NotAllowedAtLevel:
                return new RowFeedback("Status_NotAllowed", null, false, false);
            case ActionOutcome.NeedsAdmin:
                // Already elevated and still refused: offering to elevate would not help, so don't ask.
                return elevated
                    ? new RowFeedback("Status_Refused", null, false, false)
                    : new RowFeedback("Status_NeedsAdmin", null, false, true);
            // A cancel is recognised only by this exact detail; any other failure reaches the
            // generic line below.
            case ActionOutcome.Failed when r.Detail == "Cancelled":
                // Not an answer: the row records nothing.
                return new RowFeedback(null, null, false, false);
        }
        // Every unmatched case lands here, using the outcome's name when there is no detail.
        return new RowFeedback("Status_Failed", r.Detail ?? r.Outcome.ToString(), false, false);
    }

    /// <summary>The sentence the cell shows, resolved through <paramref name="text"/>: the failure sentence takes the
    /// reason as its format argument, every other sentence gets the reason appended in brackets.</summary>
    public string? Compose(Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null key means the cell shows nothing.
        if (Key is null) return null;
        // These two Details are resource keys themselves and are resolved; any other Detail is shown as it is.
        var reason = Detail is "Detail_RestorePointReused" or "Detail_StoreBusy" ? text(Detail!) : Detail;
        // The failure text is used as a format string, with the reason as {0}; every other key
        // gets the reason, if any, appended in brackets.
        return Key == "Status_Failed"
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text(Key), reason)
            : reason is null ? text(Key) : text(Key) + " (" + reason + ")";
    }
}
