/*
 * Learns a usual memory level for each program from one-minute samples. Each sample adds one count
 * to a logarithmic byte bucket, and each lowercase image name also keeps a minutes tally and a
 * tally of sampled days. Record advances a day counter, halves all counts every seven sampled days
 * and drops programs unseen for sixty. Normal reads the ninetieth-percentile bucket once a program
 * has enough history. All state sits behind one lock, and Changed marks unsaved edits until
 * MarkSaved. ToJson and FromJson round-trip the whole memory, and FromJson rejects anything it
 * cannot validate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// The usual memory level of each program. <see cref="UsualWatch"/>
/// feeds this once a minute.
///
/// One job, FIFTY-TWO buckets per program and nothing more.
/// </summary>
public sealed class UsualMemory
{
    /// <summary>52 buckets of bytes: four per doubling.</summary>
    public const int Buckets = 52;

    /// <summary>
    /// A program is judged once it has been seen this long, so a
    /// program first opened five minutes ago never reads as saturating.
    /// </summary>
    public const int LearnMinutes = 480;

    /// <summary>And on this many different days, for the same reason.</summary>
    public const int LearnDays = 3;

    /// <summary>
    /// The whole history is halved this often, so the percentile moves with
    /// use instead of being locked by a year of yesterdays. Halving may
    /// leave several buckets at zero; the days count still carries the
    /// evidence.
    /// </summary>
    public const int HalveEvery = 7;

    /// <summary>Gone after a user has not touched it in this many days.</summary>
    public const int ForgetAfterDays = 60;

    /// <summary>
    /// Room for every program a real user runs. Beyond it the least
    /// recently seen program makes way for the new one.
    /// </summary>
    public const int MaxApps = 300;

    public const int MaxNameLength = 260;

    public const int FileVersion = 1;

    /// <summary>
    /// 16 MB, so equal images read as equal.
    /// </summary>
    public const long MinBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The normal level is the value a program stays at or under this
    /// share of the time.
    /// </summary>
    public const double Percentile = 0.9;

    /// <summary>
    /// Every member that touches _apps, the day fields or Changed takes this lock; the static
    /// helpers need none.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison is enough because every key passes through KeyOf, and so is lowercased,
    /// before it is stored or looked up.
    /// </summary>
    private readonly Dictionary<string, Entry> _apps = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts days that had a sample, not calendar days. A ten-day gap between samples advances it
    /// by one, so halving and forgetting are measured in sampled days.
    /// </summary>
    private int _day;
    /// <summary>
    /// The value of _day at the last halving; it starts at 1 with the first sample.
    /// </summary>
    private int _halvedAt;
    /// <summary>
    /// The local date of the last Advance. It is null only before the first sample or after Clear,
    /// and FromJson requires it exactly when _day is above zero.
    /// </summary>
    private DateOnly? _date;

    /// <summary>
    /// True while the in-memory normal differs from the committed snapshot.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>The atomic write committed what is in memory.</summary>
    public void MarkSaved() { lock (_gate) Changed = false; }

    /// <summary>
    /// The bucket one private-bytes value lands in: 0 is below
    /// <see cref="MinBytes"/>, bucket k covers
    /// [Min * 2^(k/4), Min * 2^((k+1)/4)), and the top one takes
    /// everything above.
    /// </summary>
    public static int BucketOf(long bytes)
    {
        // Bucket 0 also holds values from MinBytes up to BucketTop(0), about 19 MiB, so everything
        // under that size reads alike.
        if (bytes < MinBytes)
        {
            return 0;
        }

        // The logarithm gives a first guess, and the two loops move it to agree with BucketTop's
        // rounded edges, so a value exactly on an edge lands in the bucket that edge opens. For 32
        // MiB the guess is log2(2) × 4 = 4. BucketTop(3) is 32 MiB, so the guess does not drop,
        // and BucketTop(4) is about 38 MiB, so it does not climb.
        var q = (int)Math.Floor(Math.Log2(bytes / (double)MinBytes) * 4 + 1e-9);
        while (q > 0 && bytes < BucketTop(q - 1))
        {
            q--;
        }

        while (q < Buckets - 1 && bytes >= BucketTop(q))
        {
            q++;
        }

        return Math.Clamp(q, 0, Buckets - 1);
    }

    /// <summary>
    /// The top of bucket <paramref name="b"/>, in bytes, rounding at the
    /// byte. Math.Pow and .NET's ToString("R") use different cores, and
    /// 67108864.000000015 against 67108864 flipped one fixture's expected
    /// bytes between the two; rounding here puts the same
    /// product out of both.
    /// </summary>
    public static long BucketTop(int b) => (long)Math.Round(MinBytes * Math.Pow(2, (b + 1) / 4.0));

    /// <summary>
    /// A process name, if it is one the memory is willing to keep. Names
    /// only: a path, a UNC share or an empty string has nothing to key on.
    /// </summary>
    public static string? KeyOf(string exe)
    {
        if (string.IsNullOrEmpty(exe) || exe.Length > MaxNameLength)
        {
            return null;
        }

        if (exe.IndexOfAny(['\\', '/']) >= 0)
        {
            return null;
        }

        // The invariant culture folds Chrome.exe and chrome.exe into one program, whatever the
        // user's locale.
        return exe.ToLowerInvariant();
    }

    /// <summary>
    /// Record one pass's sample for each named program. Several processes
    /// with the same image are one program, whose value is the largest of
    /// them, which is what the group rates too. <paramref name="today"/> is
    /// the local calendar day.
    /// </summary>
    /// <remarks>
    /// The key is the image NAME, not a PID and not a hash of anything
    /// wider. That is deliberate: a visual identity is never an ownership
    /// key. This type carries no elevation, path, argv or title either:
    /// the memory holds how much and when, never what. Changed means
    /// "the in-memory normal differs from the committed snapshot", never
    /// "something was saved".
    /// </remarks>
    public void Record(IEnumerable<(string Exe, long Private)> samples, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(samples);

        var byApp = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (name, bytes) in samples)
        {
            if (KeyOf(name) is { } key)
            {
                // Within one pass, a program's value is its largest sample. Processes of 200 MB
                // and 500 MB under one name record 500 MB once, as one count, not two.
                byApp[key] = Math.Max(bytes, byApp.GetValueOrDefault(key));
            }
        }

        // A pass with no usable names returns before Advance, so it neither moves the day counter
        // nor marks the memory Changed.
        if (byApp.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            Advance(today);
            foreach (var (exe, bytes) in byApp)
            {
                if (!_apps.TryGetValue(exe, out var e))
                {
                    // Eviction runs before the insert, so the map never exceeds MaxApps, and only
                    // programs already stored can be chosen.
                    if (_apps.Count >= MaxApps)
                    {
                        Evict();
                    }

                    _apps[exe] = e = new Entry();
                }

                e.Counts[BucketOf(bytes)]++;
                // Saturates instead of wrapping negative, which would drop the program back under
                // the LearnMinutes floor.
                if (e.Minutes < int.MaxValue)
                {
                    e.Minutes++;
                }

                // Days rises once per sampled day, however many minutes that day holds.
                if (e.LastDay != _day)
                {
                    e.Days++;
                    e.LastDay = _day;
                }
            }

            Changed = true;
        }
    }

    private void Advance(DateOnly today)
    {
        // The first sample ever, or the first after Clear, starts the counter at day 1 with no
        // halving due.
        if (_date is not { } last)
        {
            _day = _halvedAt = 1;
            _date = today;
            return;
        }

        if (today == last)
        {
            return;
        }

        // Only the stored date moves back; the day counter stays, so the next forward step counts
        // as one new day.
        if (today < last)
        {
            // Clock moved backwards; a sample is a sample.
            _date = today;
            Changed = true;
            return;
        }

        // From a first day of 1, halving runs on days 8, 15, 22 and so on. A bucket holding one
        // count drops to zero, so Normal can see a zero total for a program that has enough days.
        _day++;
        _date = today;
        if (_day - _halvedAt >= HalveEvery)
        {
            foreach (var e in _apps.Values)
            {
                for (var i = 0; i < Buckets; i++)
                {
                    e.Counts[i] >>= 1;
                }
            }

            _halvedAt = _day;
        }

        // Forgetting compares sampled days: a program last seen on day 10 goes on day 71, when the
        // gap passes 60. The keys are copied to a list first because a dictionary cannot change
        // while it is enumerated.
        foreach (var key in _apps.Where(kv => _day - kv.Value.LastDay > ForgetAfterDays).Select(kv => kv.Key).ToList())
        {
            _apps.Remove(key);
        }
    }

    /// <summary>
    /// The name is the last tiebreak, so the same memory always evicts the same program.
    /// </summary>
    private void Evict()
    {
        // Least recently seen, then least used: the memory of someone
        // else's dozen apps does not outweigh the one this user runs every
        // day.
        var victim = _apps.OrderBy(kv => kv.Value.LastDay).ThenBy(kv => kv.Value.Minutes).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
        _apps.Remove(victim);
    }

    /// <summary>
    /// The level this program stays at or under, with none of its own
    /// counts above it, or null when there is not yet enough to say
    /// (unknown, not normal). All three floors together:
    /// <see cref="LearnMinutes"/>, <see cref="LearnDays"/>, and a
    /// nonzero level.
    /// </summary>
    public long? Normal(string exe)
    {
        if (KeyOf(exe) is not { } key)
        {
            return null;
        }

        lock (_gate)
        {
            // A program needs 480 sampled minutes over at least 3 sampled days before it has a
            // normal; until then, null means unknown.
            if (!_apps.TryGetValue(key, out var e) || e.Minutes < LearnMinutes || e.Days < LearnDays)
            {
                return null;
            }

            long total = 0;
            foreach (var c in e.Counts)
            {
                total += c;
            }

            if (total == 0)
            {
                return null;
            }

            // The answer is the top edge of the first bucket whose running count reaches 90% of
            // the total. With 5 counts in bucket 4 and 5 in bucket 8, the target is 9. Bucket 4
            // brings the tally to 5 and bucket 8 to 10, so the result is BucketTop(8), about 76
            // MiB.
            var needed = Percentile * total;
            long seen = 0;
            for (var b = 0; b < Buckets; b++)
            {
                seen += e.Counts[b];
                if (seen >= needed)
                {
                    return BucketTop(b);
                }
            }

            return BucketTop(Buckets - 1);
        }
    }

    /// <summary>
    /// Forget everything, as the privacy page promises you can. The
    /// caller writes the empty file at once, so no deletion waits for a
    /// shutdown, and the settings save runs before this changes
    /// anything, never after.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _apps.Clear();
            // Zero and null restore the never-recorded state, which FromJson accepts and Advance
            // restarts from day 1. Changed is cleared because the caller writes the empty file
            // itself.
            _day = _halvedAt = 0;
            _date = null;
            Changed = false;
        }
    }

    /// <summary>How many programs the memory holds, for the privacy page.</summary>
    public int Count { get { lock (_gate) return _apps.Count; } }

    /// <summary>How many distinct days the history covers.</summary>
    public int WatchedDays { get { lock (_gate) return _day; } }

    /// <summary>
    /// MinutesOf and CountAt both normalise the name through KeyOf. They answer 0 for a refused
    /// name or an unknown program.
    /// </summary>
    public int MinutesOf(string exe)
    {
        lock (_gate)
        {
            return KeyOf(exe) is { } key && _apps.TryGetValue(key, out var e) ? e.Minutes : 0;
        }
    }

    /// <summary>
    /// bucket indexes the 52-entry array directly, so it must lie between 0 and Buckets − 1.
    /// </summary>
    public int CountAt(string exe, int bucket)
    {
        lock (_gate)
        {
            return KeyOf(exe) is { } key && _apps.TryGetValue(key, out var e) ? e.Counts[bucket] : 0;
        }
    }

    /// <summary>
    /// The on-disk form. No window, title, handle, PID, path, argv,
    /// network, command line or foreground target: a normal and
    /// when it was observed, which is the whole product. Names are
    /// ordered ordinally so the same memory always writes the same bytes.
    /// </summary>
    public string ToJson()
    {
        lock (_gate)
        {
            var apps = new JsonObject();
            foreach (var (name, e) in _apps.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // Each program writes its 52 counts in bucket order with its minutes, days and
                // last day; FromJson takes an entry back only with exactly 52 counts.
                apps[name] = new JsonObject { ["counts"] = new JsonArray(e.Counts.Select(c => (JsonNode)c).ToArray()), ["minutes"] = e.Minutes, ["days"] = e.Days, ["lastDay"] = e.LastDay };
            }

            // The date is written as null when nothing has been recorded, which FromJson pairs
            // with a day of 0.
            return new JsonObject { ["version"] = FileVersion, ["day"] = _day, ["date"] = _date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["halvedAt"] = _halvedAt, ["apps"] = apps }
            .ToJsonString();
        }
    }

    /// <summary>
    /// Read what <see cref="ToJson"/> wrote. Anything unreadable comes
    /// back empty and <paramref name="problem"/> says why, so the caller
    /// can move the file aside rather than overwrite it: a months-old
    /// memory dies here, on a version it does not understand, never on a
    /// whim.
    /// </summary>
    public static UsualMemory FromJson(string json, out string? problem)
    {
        problem = null;
        var m = new UsualMemory();
        // A null or empty string gives a fresh memory with no problem, not a failure.
        if (string.IsNullOrEmpty(json))
        {
            return m;
        }

        try
        {
            // Every failure below throws one of the caught exception types, so a single catch
            // clears the half-filled memory and reports the reason.
            var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("not an object");
            if (root["version"]?.GetValue<int>() != FileVersion)
            {
                throw new FormatException("unknown version");
            }

            var day = root["day"]?.GetValue<int>() ?? 0;
            var halvedAt = root["halvedAt"]?.GetValue<int>() ?? 0;
            var date = DateOnly.TryParseExact((string?)root["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : (DateOnly?)null;
            // The last test reads (day > 0) != date.HasValue, so a saved day without a date, or a
            // date with day 0, is rejected.
            if (day < 0 || halvedAt < 0 || halvedAt > day || day > 0 != date.HasValue)
            {
                throw new FormatException("bad days");
            }

            m._day = day;
            m._halvedAt = halvedAt;
            m._date = date;
            if (root["apps"] is not JsonObject apps)
            {
                throw new FormatException("no apps");
            }

            foreach (var (name, node) in apps)
            {
                // Entries past MaxApps are dropped in file order rather than evicted.
                if (m._apps.Count >= MaxApps)
                {
                    break;
                }

                // Only keys already in KeyOf's form are taken: the saver
                // writes nothing else, so any other key was edited by hand
                // and is skipped rather than merged into a second copy.
                if (KeyOf(name) is not { } key || key != name || node is not JsonObject one || one["counts"] is not JsonArray counts || counts.Count != Buckets)
                {
                    continue;
                }

                var e = new Entry
                {
                    Minutes = one["minutes"]?.GetValue<int>() ?? -1,
                    Days = one["days"]?.GetValue<int>() ?? -1,
                    LastDay = one["lastDay"]?.GetValue<int>() ?? -1
                };
                // An entry with a missing or negative tally, or a last day after the saved day, is
                // skipped on its own; one bad entry does not fail the file.
                var good = e.Minutes >= 0 && e.Days >= 0 && e.LastDay >= 0 && e.LastDay <= day;
                for (var i = 0; good && i < Buckets; i++)
                {
                    // A null element (a hand-edited "counts":[1,null,...])
                    // casts to null and would NRE on int rather than be
                    // skipped. TryGetValue fails on a non-value node the
                    // same way it fails on a missing element.
                    var c = counts[i] is JsonValue jv && jv.TryGetValue<int>(out var n) ? n : -1;
                    if (c < 0)
                    {
                        good = false;
                    }
                    else
                    {
                        e.Counts[i] = c;
                    }
                }

                if (good)
                {
                    m._apps[key] = e;
                }
            }

            return m;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or ArgumentException)
        {
            // A FormatException carries one of the short reasons above. Any other failure, such as
            // a value of the wrong type for GetValue, is reported by its exception type name.
            problem = e is FormatException ? e.Message : e.GetType().Name;
            m.Clear();
            return m;
        }
    }

    /// <summary>
    /// One program's history. Counts holds one tally per bucket and Minutes the samples taken; Days
    /// is the number of distinct sampled days, and LastDay the sampled-day number the program was
    /// last seen on.
    /// </summary>
    private sealed class Entry
    {
        public readonly int[] Counts = new int[UsualMemory.Buckets];
        public int Minutes;
        public int Days;
        public int LastDay;
    }
}
