/*
 * Builds a short subtitle for entries that share a name, so that instances of one program can be
 * told apart. Rows are grouped by name, ignoring case in the current culture. Only groups of two
 * or more get lines. Each line comes from `Started`, which turns a UTC start time into "today",
 * "yesterday" or a date in the chosen time zone. When a group mixes entries with and without a
 * window, the line is wrapped in a window phrase. The `text` function turns translation keys into
 * format templates, and `Started` is public, so it can also be used on its own.
 */
using System.Globalization;
using System.Linq;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// Tells apart entries that share the same name, using free information that already exists.
/// </summary>
/// <remarks>
/// <para>
/// A duplicate name genuinely occurs: a Chrome tab running next to a Chrome window. Each instance
/// already carries its own <see cref="NameRow.Key"/>. What was missing was a line telling them
/// apart, and that is all this adds: no new column, no new query, no new measurement, so nothing
/// can slow the refresh.
/// </para>
/// <para>
/// The line is built only from the start time and whether the entry has a window.
/// </para>
/// </remarks>
public static class SameNames
{
  /// <summary>Key → subtitle, only for entries whose name repeats. Unlisted keys compute no line.</summary>
  public static IReadOnlyDictionary<string, string> Disambiguate (
      IEnumerable<NameRow> rows, DateTime nowUtc, Func<string, string> text,
      TimeZoneInfo? zone = null)
  {
    ArgumentNullException.ThrowIfNull (rows);
    ArgumentNullException.ThrowIfNull (text);

    // With no zone given, times are shown in the machine's local zone; tests can pass a fixed zone
    // to get repeatable output.
    var tz = zone ?? TimeZoneInfo.Local;
    // Keyed by the row's `Key`, compared ordinally; if the same key appears in two groups, the
    // line written last wins.
    var result = new Dictionary<string, string> (StringComparer.Ordinal);

    // Because case is ignored, names such as "Notepad" and "notepad" land in one group and both
    // get a line.
    foreach (var group in rows.GroupBy (r => r.Name, StringComparer.CurrentCultureIgnoreCase))
    {
      var items = group.ToList ();
      // A name that appears only once is left out of the result, so the caller finds no key and
      // shows no subtitle.
      if (items.Count < 2) continue;

      // "No window here" means something only for an entry that has windows somewhere in the
      // group. When no member has one the extra phrase is noise, not information, so it
      // is not spoken.
      bool windows = items.Any (r => r.HasWindow) && items.Any (r => !r.HasWindow);

      // Start time is displayed at minute precision, so two instances started within the same
      // minute read the same. Precision is raised step by step only while the lines of a group
      // still collide, and changes nothing for the others.
      var lines = new List<string> ();
      // Example: two entries both started today, at 14:32:05 and 14:32:40, both read 14:32 at
      // precision 0 and at 1 (today's lines never change at 1), so the loop reaches 2 and shows
      // the seconds; if even that collides, the precision-2 lines are kept.
      for (int precision = 0; precision <= 2; precision++)
      {
        // Lines are rebuilt for the whole group on every pass, so all members of a group always
        // share one precision.
        lines = items.Select (r => Line (r, windows, precision, nowUtc, text, tz)).ToList ();
        if (lines.Distinct (StringComparer.Ordinal).Count () == lines.Count) break;
      }

      // `items` and `lines` come from the same ordered list, so index i in one matches index i in
      // the other.
      for (int i = 0; i < items.Count; i++)
        result[items[i].Key] = lines[i];
    }

    return result;
  }

  /// <summary>
  /// One line for one entry: the start time, wrapped in the window phrase when the group mixes
  /// entries with and without windows.
  /// </summary>
  private static string Line (NameRow r, bool windows, int precision, DateTime nowUtc,
                              Func<string, string> text, TimeZoneInfo tz)
  {
    string started = Started (r.StartUtc, nowUtc, precision, text, tz);
    // When every member has a window, or none does, the start time alone is the whole line.
    if (!windows) return started;

    // The chosen template, `Same_OpenWindow` or `Same_NoWindow`, receives the start text as its
    // `{0}`.
    return F (text ("Same_" + (r.HasWindow ? "OpenWindow" : "NoWindow")), started);
  }

  /// <summary>
  /// Fills one translated template with a value, using the current culture.
  /// </summary>
  private static string F (string template, string value)
      => string.Format (CultureInfo.CurrentCulture, template, value);

  /// <summary>
  /// "Started 14:32", "Started yesterday", "Started yesterday at 08:14", or
  /// "Started 12 Jun 08:14".
  /// </summary>
  /// <remarks>
  /// Precision 0 shows minutes and leaves the clock off for earlier days; precision 1 adds the
  /// clock to earlier days; precision 2 also shows seconds.
  /// </remarks>
  public static string Started (DateTime startUtc, DateTime nowUtc, int precision,
                                Func<string, string> text, TimeZoneInfo? zone = null)
  {
    ArgumentNullException.ThrowIfNull (text);

    var tz = zone ?? TimeZoneInfo.Local;
    // `SpecifyKind` marks the value as UTC, so a `Local` or `Unspecified` kind is read as UTC;
    // `ConvertTimeFromUtc` would throw for `Local`.
    var start = TimeZoneInfo.ConvertTimeFromUtc (
        DateTime.SpecifyKind (startUtc, DateTimeKind.Utc), tz);
    var now = TimeZoneInfo.ConvertTimeFromUtc (
        DateTime.SpecifyKind (nowUtc, DateTimeKind.Utc), tz);

    var inv = CultureInfo.InvariantCulture;
    // The invariant culture keeps a 24-hour clock with colons in every locale; seconds are added
    // only at precision 2.
    string clock = start.ToString (precision >= 2 ? "HH:mm:ss" : "HH:mm", inv);

    // Days are compared as calendar dates in the zone, not as 24-hour spans: a start at 23:50 with
    // now at 00:10 counts as yesterday.
    if (start.Date == now.Date)
      return F (text ("Same_Started"), clock);

    // At precision 0 the yesterday line carries no clock at all, which is why a collision here
    // moves to precision 1.
    if (start.Date == now.Date.AddDays (-1))
      return precision == 0 ? text ("Same_StartedYesterday")
                            : F (text ("Same_StartedYesterdayAt"), clock);

    // Any other day, including a start dated after now, falls through to a date such as "12 Jun".
    // The clock is added from precision 1 on, and seconds at precision 2.
    string date = start.ToString ("d MMM", inv);
    return F (text ("Same_Started"), precision == 0 ? date : date + " " + clock);
  }
}
