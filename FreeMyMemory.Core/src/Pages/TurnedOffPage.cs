/*
 * Turns the stored records of what this tool switched off, plus the live startup entries and
 * services, into two sorted row lists, then builds the confirmation and summary text for switching
 * items back on. Build indexes live startup entries by id and services by name, pairs each record
 * with its live counterpart to pick a state, then scans the live items for ones that are off with
 * no record of ours. EntryIdOf and TurnedOffStore's id helpers keep record ids and live ids in
 * step across accounts. RestoreLines turns a batch of action results into numbered lines, which
 * Compose renders through the caller's text lookup.
 */
using System.Globalization;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Pages;

/// <summary>One row on <i>Turned off by FreeMyMemory</i>: the item's own stored record, its live
/// state, and whether <i>Turn on</i> is offered.</summary>
public sealed record TurnedOffRow(TurnedOffRecord Record, StartupEntry? LiveStartup, ServiceInfo? LiveService, TurnedOffState State)
{
    /// <summary><see langword="true"/> when <i>Turn on</i> is offered; every state but
    /// <see cref="TurnedOffState.BlockedByPolicy"/>.</summary>
    public bool CanTurnOn => State is not TurnedOffState.BlockedByPolicy;
}

/// <summary>One row on <i>Other tools turned this off</i>: off now with no record of ours.
/// Switching it back on can make the other tool switch it off again.</summary>
/// <remarks>A startup row carries its live entry; a service row carries its live service info.</remarks>
public sealed record OtherToolsRow(string ItemId, StartupEntry? Startup, ServiceInfo? Service, bool Blocked)
{
    /// <summary><see langword="true"/> when <i>Turn on</i> is offered: anything but
    /// <see cref="Blocked"/>.</summary>
    public bool CanTurnOn => !Blocked;

    /// <summary>Service when the row carries a service; Startup otherwise.</summary>
    public ItemKind Kind => Service is null ? ItemKind.Startup : ItemKind.Service;
}

/// <summary>The page's data, built once per refresh.</summary>
public sealed record TurnedOffView(IReadOnlyList<TurnedOffRow> Mine, IReadOnlyList<OtherToolsRow> Others);

/// <summary>One restored line of the page's summary, after a <i>Turn on</i>.</summary>
public sealed record RestoreLine(string? Name, int Number, ActionResult Result, RowFeedback Feedback);

/// <summary>The page's model. Every row's state is a field of its record / entry, never
/// re-fetched at walk time.</summary>
public static class TurnedOffPage
{
    /// <summary>'<c>When you turned each one off</c>'.</summary>
    public const string WhenKey = "TurnedOff_When";

    /// <summary>'<c>no longer installed - keeping your record anyway</c>'.</summary>
    public const string NoLongerInstalledKey = "TurnedOff_NoLongerInstalled";

    /// <summary>'<c>on again</c>' - what a row that is back on reads.</summary>
    public const string OnAgainKey = "TurnedOff_OnAgain";

    /// <summary>The confirmation for turning everything back on.</summary>
    public const string ConfirmRestoreAllKey = "TurnedOff_Confirm_RestoreAll";

    /// <summary>The confirmation for turning on a startup item another tool turned off; {0} is its name.</summary>
    public const string ConfirmOtherStartupKey = "TurnedOff_Confirm_OtherStartup";

    /// <summary>The confirmation for turning on a service another tool turned off; {0} is its name,
    /// {1} the Start Type it is set back to.</summary>
    public const string ConfirmOtherServiceKey = "TurnedOff_Confirm_OtherService";

    /// <summary>One restored line of the summary; {0} is the item's name, {1} its feedback.</summary>
    public const string RestoreLineKey = "TurnedOff_RestoreLine";

    /// <summary>'<c>Item {0}</c>' - a restored line whose item carries no name.</summary>
    public const string RestoreItemKey = "TurnedOff_RestoreItem";

    /// <summary>'<c>There is nothing to turn on</c>'</summary>
    public const string RestoreNothingKey = "TurnedOff_RestoreNothing";

    /// <summary>
    /// The live startup entry id a record's <paramref name="itemId"/> refers to. An id with a
    /// per-user prefix matches only when the prefix is <paramref name="sid"/>, and the prefix is
    /// removed. <see langword="null"/> for a service id or for another account's item.
    /// </summary>
    public static string? EntryIdOf(string itemId, string sid)
    {
        ArgumentNullException.ThrowIfNull(itemId);
        // Service ids are checked first so that a service record is never read as a per-user
        // startup id.
        if (TurnedOffStore.ServiceNameOf(itemId) is not null)
        {
            return null;
        }

        // A per-user id carries the account SID before '|': with a matching sid, "S-1-…|Run"
        // yields "Run"; with any other sid it yields null, so another account's record never pairs
        // with this account's live entry.
        if (itemId.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            var bar = itemId.IndexOf('|');
            // The id starts with "S-1-", so '|' can never sit at index 0; with no '|' at all
            // (IndexOf gives -1) the id falls through and is returned whole.
            if (bar > 0)
            {
                return string.Equals(itemId[..bar], sid, StringComparison.OrdinalIgnoreCase)
                    ? itemId[(bar + 1)..]
                    : null;
            }
        }

        // A machine-wide id is already the live entry's id.
        return itemId;
    }

    /// <summary>A startup item that is off, not off by default, not blocked by policy, and has no
    /// record of ours.</summary>
    public static bool IsOtherTools(StartupEntry e, bool hasRecord)
    {
        ArgumentNullException.ThrowIfNull(e);
        // An item that is off by default or blocked by policy is not counted as switched off by
        // another tool; Build lists blocked items separately, and any item with our record belongs
        // on our own list instead.
        return !e.Enabled && !e.OffByDefault && !e.BlockedByPolicy && !hasRecord;
    }

    /// <summary>A disabled service whose known default start type is not Disabled.</summary>
    public static bool IsDisabledByOthers(ServiceInfo s, Catalog catalog)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(catalog);

        // A service the catalog does not know, or whose known default is itself Disabled, is never
        // counted, since its disabled state may be normal.
        return s.StartType == ServiceStartType.Disabled
               && catalog.FindService(s.Name)?.DefaultStartType is { } d
               && d != ServiceStartType.Disabled;
    }

    /// <summary>Builds the page's view, once per refresh. <paramref name="sid"/> is the current
    /// account; <see langword="null"/> is read as <c>""</c>, so no per-user id ever matches it.
    /// Services other tools disabled are listed only on <see cref="ProtectionLevel.Expert"/>.</summary>
    public static TurnedOffView Build(
        IReadOnlyList<TurnedOffRecord> records, IReadOnlyList<StartupEntry> entries,
        IReadOnlyList<ServiceInfo> services, ProtectionLevel level, string? sid, Catalog catalog)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(catalog);
        sid ??= "";

        // Startup ids match exactly, while service names below match ignoring case.
        var liveStartups = new Dictionary<string, StartupEntry>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            // First occurrence wins on a duplicate id.
            liveStartups.TryAdd(e.Id, e);
        }

        // First occurrence wins on a duplicate name, which also decides which live service a
        // record pairs with.
        var svcByName = new Dictionary<string, ServiceInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in services)
        {
            svcByName.TryAdd(s.Name, s);
        }

        // This page's rows: one per record, each keeping its stored record verbatim.
        var mine = new List<TurnedOffRow>();
        foreach (var record in records)
        {
            // A service record gets the live service and no startup entry; a missing service means
            // NoLongerInstalled, but the record is still shown.
            if (TurnedOffStore.ServiceNameOf(record.ItemId) is { } serviceName)
            {
                svcByName.TryGetValue(serviceName, out var liveService);
                // No live service: it was removed since; a disabled one is still off; anything else is on again.
                var state = liveService is null
                    ? TurnedOffState.NoLongerInstalled
                    : liveService.StartType == ServiceStartType.Disabled ? TurnedOffState.StillOff : TurnedOffState.OnAgain;
                mine.Add(new TurnedOffRow(record, null, liveService, state));
            }
            else
            {
                StartupEntry? liveEntry = null;
                // Another account's items match no live item, so keep each one's own record
                if (EntryIdOf(record.ItemId, sid) is { } liveId)
                {
                    liveStartups.TryGetValue(liveId, out liveEntry);
                }

                // Order matters: a missing entry is NoLongerInstalled, then a policy block
                // outranks every other state (so CanTurnOn is false), then StartupPage.IsReverted,
                // then Enabled decides OnAgain versus StillOff.
                var state = liveEntry is null
                    ? TurnedOffState.NoLongerInstalled
                    : liveEntry.BlockedByPolicy
                        ? TurnedOffState.BlockedByPolicy
                        : StartupPage.IsReverted(liveEntry, true)
                            ? TurnedOffState.Reverted
                            : liveEntry.Enabled
                                ? TurnedOffState.OnAgain
                                : TurnedOffState.StillOff;
                mine.Add(new TurnedOffRow(record, liveEntry, null, state));
            }
        }

        // Newest first; a tie falls to the item id's ordinal order.
        mine.Sort((a, b) =>
        {
            // Comparing b to a puts later times first: a record from 10:00 sorts above one from
            // 09:00, and equal times fall back to ordinal id order so every refresh gives the same
            // order.
            var t = b.Record.TurnedOffUtc.CompareTo(a.Record.TurnedOffUtc);
            return t != 0 ? t : string.CompareOrdinal(a.Record.ItemId, b.Record.ItemId);
        });

        // Rows other tools turned off: off now with no record of ours.
        var knownIds = StartupPage.RecordIds(records);
        var others = new List<OtherToolsRow>();
        foreach (var e in entries)
        {
            var hasRecord = StartupPage.HasRecord(e, knownIds, sid);
            // The id a record of this item would carry.
            var entryId = TurnedOffStore.StartupItemId(e, sid);
            // A startup row is added at most once: the continue skips the blocked test, which
            // could not match anyway because IsOtherTools already required the item not to be
            // blocked.
            if (IsOtherTools(e, hasRecord))
            {
                others.Add(new OtherToolsRow(entryId, e, null, false));
                continue;
            }

            // Blocked by policy with no record of ours: listed, but not offered for Turn on.
            if (e.BlockedByPolicy && !hasRecord)
            {
                others.Add(new OtherToolsRow(entryId, e, null, true));
            }
        }

        // Below Expert, Others holds startup rows only.
        if (level == ProtectionLevel.Expert)
        {
            foreach (var s in services)
            {
                var svcId = TurnedOffStore.ServiceItemId(s.Name);
                // A service with a record of ours is left out because it already has a row in
                // Mine.
                if (s.StartType == ServiceStartType.Disabled && !knownIds.Contains(svcId) && IsDisabledByOthers(s, catalog))
                {
                    others.Add(new OtherToolsRow(svcId, null, s, false));
                }
            }
        }

        others.Sort((a, b) =>
        {
            // Negating the comparison groups rows by kind in the reverse of ItemKind's declared
            // order.
            var k = a.Kind.CompareTo(b.Kind) * -1;
            if (k != 0)
            {
                return k;
            }

            // Within a kind, rows sort by shown name in the current culture ignoring case, then by
            // ordinal id, so rows with equal names still keep a fixed order.
            k = string.Compare(NameOf(a), NameOf(b), StringComparison.CurrentCultureIgnoreCase);
            return k != 0 ? k : string.CompareOrdinal(a.ItemId, b.ItemId);
        });

        return new TurnedOffView(mine, others);
    }

    /// <summary>
    /// The shown name falls back from the startup name to the service display name to the raw item
    /// id.
    /// </summary>
    static string NameOf(OtherToolsRow r) => r.Startup?.Name ?? r.Service?.DisplayName ?? r.ItemId;

    /// <summary>The start type '<c>Turn on</c>' sets a service back to: its known default start
    /// type, or Manual when that is unknown or Disabled.</summary>
    public static ServiceStartType TurnOnTarget(ServiceInfo s, Catalog catalog)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(catalog);

        // A known default other than Disabled is returned as is; a Disabled default or a service
        // missing from the catalog gives Manual, so Turn on never sets a service back to Disabled.
        return catalog.FindService(s.Name)?.DefaultStartType is { } d && d != ServiceStartType.Disabled
            ? d
            : ServiceStartType.Manual;
    }

    /// <summary>The confirmation text for '<c>Turn on</c>' on one row. A service row also names the
    /// Start Type it is set back to.</summary>
    public static string ConfirmOther(OtherToolsRow row, string name, Catalog catalog, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(text);
        var culture = CultureInfo.CurrentCulture;
        // A service row fills two placeholders, the name and the formatted start type; a startup
        // row fills only the name and never uses the catalog.
        return row.Service is { } s
            ? string.Format(culture, text(ConfirmOtherServiceKey), name, FreeMyMemory.Core.Formatting.Format.StartType(TurnOnTarget(s, catalog)))
            : string.Format(culture, text(ConfirmOtherStartupKey), name);
    }

    /// <summary>One <see cref="RestoreLine"/> per result, in order. <paramref name="names"/> gives
    /// each line its name when it has one per result; a missing or blank name leaves the line to
    /// this screen's '<c>Item {0}</c>'.</summary>
    public static IReadOnlyList<RestoreLine> RestoreLines(IReadOnlyList<string>? names, IReadOnlyList<ActionResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // Names are used only when there is exactly one per result: with 3 results and 2 names,
        // every line is left unnamed and reads "Item 1" to "Item 3".
        var useNames = names is not null && names.Count == results.Count;
        // Number is the 1-based position in results; feedback is always described as a Turn on of
        // a startup item, whichever kind the result came from.
        return results.Select((r, i) => new RestoreLine(
            useNames && !string.IsNullOrWhiteSpace(names![i]) ? names[i] : null,
            i + 1,
            r,
            RowFeedback.Describe(RowVerb.TurnOn, ItemKind.Startup, r, false))).ToList();
    }

    /// <summary>One restored line of the '<c>Turn on</c>' result, in plain words. A line without a
    /// name falls to this screen's own item fallback.</summary>
    public static string Compose(RestoreLine line, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(text);
        var culture = CultureInfo.CurrentCulture;
        // A nameless line with Number 2 reads RestoreItemKey's text formatted with 2.
        var name = line.Name ?? string.Format(culture, text(RestoreItemKey), line.Number);
        // Feedback that composes to null becomes an empty string, so the line format still gets
        // both of its arguments.
        return string.Format(culture, text(RestoreLineKey), name, line.Feedback.Compose(text) ?? "");
    }
}
