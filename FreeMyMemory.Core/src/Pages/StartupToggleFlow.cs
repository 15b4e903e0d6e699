/*
 * Runs one flip of a startup row's toggle and reports what the row should show. Turning on only
 * checks the row's policy block, then hands the item id, built with the current sid, to the
 * turn-on action. Turning off rates the entry fresh off-thread and asks ProtectionPolicy whether
 * the current level allows keeping it off. Where the rating needs it, it also asks the user before
 * running the keep-off action. Every path ends in a StartupToggleOutcome. IsOn only moves to the
 * requested state on a Done result, and a refusal at level gets its reason and needed level from
 * RowPolicy.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Pages
{
    /// <summary>What the Startup toggle did with one flip — the row applies <see cref="IsOn"/> and shows
    /// <see cref="Result"/>, <see cref="Reverted"/> and <see cref="Reason"/> through the page's resources.</summary>
    public sealed record StartupToggleOutcome(bool IsOn, ActionResult Result, bool Reverted,
        BlockReason Reason, ProtectionLevel? NeededLevel);

    /// <summary>The Startup toggle's logic as one testable step — rate the entry fresh, check the policy for
    /// keeping it off, ask for confirmation where the rating needs it, then take the keep-off or turn-on
    /// action and map the result and any refusal reason for the page. Collaborators are constructor-injected.</summary>
    public sealed class StartupToggleFlow
    {
        /// <summary>The action detail a declared policy block produces.</summary>
        public const string BlockedDetail = "Blocked by policy";

        /// <summary>
        /// None of these delegates' results are cached; _level and _sid are called again on every
        /// flip, so a changed level or user is picked up.
        /// </summary>
        private readonly Func<StartupEntry, RatedItem> _rate;
        private readonly Func<ProtectionLevel> _level;
        private readonly Func<StartupEntry, Task<ActionResult>> _keepOff;
        private readonly Func<string, Task<ActionResult>> _turnOn;
        private readonly Func<StartupConfirm, Task<bool>> _confirm;
        private readonly Func<string> _sid;

        public StartupToggleFlow(Func<StartupEntry, RatedItem> rate, Func<ProtectionLevel> level,
            Func<StartupEntry, Task<ActionResult>> keepOff, Func<string, Task<ActionResult>> turnOn,
            Func<StartupConfirm, Task<bool>> confirm, Func<string> sid)
        {
            _rate = rate ?? throw new ArgumentNullException(nameof(rate));
            _level = level ?? throw new ArgumentNullException(nameof(level));
            _keepOff = keepOff ?? throw new ArgumentNullException(nameof(keepOff));
            _turnOn = turnOn ?? throw new ArgumentNullException(nameof(turnOn));
            _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            _sid = sid ?? throw new ArgumentNullException(nameof(sid));
        }

        public static StartupToggleFlow For(ItemRater rater, ActionService actions, TurnedOffStore store,
            Func<ProtectionLevel> level, Func<StartupConfirm, Task<bool>> confirm)
        {
            ArgumentNullException.ThrowIfNull(rater);
            ArgumentNullException.ThrowIfNull(actions);
            ArgumentNullException.ThrowIfNull(store);
            // The sid is read lazily from the store on each call rather than captured once. A null
            // level or confirm is rejected by the constructor.
            return new(rater.Rate, level, actions.KeepOffStartupAsync, actions.TurnOnAsync, confirm, () => store.CurrentUserSid);
        }

        /// <summary>The whole flip. Keep-off asks <c>CanKeepOff</c> before its confirmation — a refused row gets
        /// the reason of the fresh check. Turn-on refuses a policy-blocked row, else hands off to
        /// <see cref="ActionService.TurnOnAsync"/>.</summary>
        public async Task<StartupToggleOutcome> SetAsync(StartupEntry e, bool on)
        {
            ArgumentNullException.ThrowIfNull(e);
            var was = e.Enabled;
            if (on)
            {
                // A policy-blocked turn-on never reaches the action. IsOn stays at the old state
                // and no RowPolicy reason is looked up, so Reason is None.
                if (e.BlockedByPolicy) return new StartupToggleOutcome(was, new ActionResult(ActionOutcome.NotAllowedAtLevel, BlockedDetail), false, BlockReason.None, null);
                // Turn-on works by item id, built the same way HasRecord builds its lookup key.
                var turnOnResult = await _turnOn(TurnedOffStore.StartupItemId(e, _sid()));
                return Outcome(was, true, turnOnResult, null);
            }
            // The level is read before rating and reused for the CanKeepOff check. The Outcome
            // call after keep-off reads _level() again, so the two can differ if the level changes
            // in between.
            var lvl = _level();
            var fresh = await FreshAsync(e);
            if (!ProtectionPolicy.CanKeepOff(fresh.Rating, lvl))
                return Outcome(was, false, new(ActionOutcome.NotAllowedAtLevel, NameOf(e, fresh)), fresh.Rating, lvl);
            // The user is only asked when the rating requires it. Declining returns Failed
            // "Cancelled" with IsOn unchanged and keep-off never runs.
            if (ProtectionPolicy.NeedsConfirmation(fresh.Rating) && !await _confirm(new(NameOf(e, fresh), fresh.Entry?.Consequence)))
                return new StartupToggleOutcome(was, new(ActionOutcome.Failed, "Cancelled"), false, BlockReason.None, null);
            var off = await _keepOff(e);
            return Outcome(was, false, off, fresh.Rating, _level());
        }

        private static StartupToggleOutcome Outcome(bool was, bool wanted, ActionResult r, Rating? rating, ProtectionLevel? lvl = null)
        {
            var reason = BlockReason.None;
            ProtectionLevel? level = null;
            // A reason is only looked up for a refusal with both a rating and a level. Turn-on
            // passes a null rating, so its refusals always show Reason None.
            if (r.Outcome == ActionOutcome.NotAllowedAtLevel && rating is { } knownRating && lvl is { } knownLevel)
            {
                var perms = RowPolicy.Permissions(knownRating, knownLevel, ItemKind.Startup);
                (reason, level) = (perms.KeepOffReason, perms.KeepOffNeededLevel);
            }
            // IsOn becomes the requested state only when the action returns Done. For example,
            // turning off an enabled row that comes back Failed leaves IsOn true.
            return new StartupToggleOutcome(r.Outcome == ActionOutcome.Done ? wanted : was, r,
                StartupPage.IsReverted(r), reason, level);
        }

        // Rating is synchronous, so it runs on the thread pool; a failure rates the entry Unknown.
        private async Task<RatedItem> FreshAsync(StartupEntry e)
        {
            // Any exception from the rater gives Unknown with a null entry. NameOf then falls back
            // to the entry's own name, and the confirmation gets a null consequence.
            try { return await Task.Run(() => _rate(e)); }
            catch (Exception) { return new RatedItem(Rating.Unknown, null, null); }
        }

        /// <summary>
        /// An empty rated name is ignored as well as a null one.
        /// </summary>
        private static string NameOf(StartupEntry e, RatedItem fresh) =>
            fresh.Entry?.Name is { Length: > 0 } n ? n : e.Name;
    }
}
