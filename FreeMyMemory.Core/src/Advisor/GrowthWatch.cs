/*
 * Keeps, per application group, a ring of up to sixty private-byte readings about a minute apart,
 * and judges whether that history shows growth that held over thirty minutes. Observe takes one
 * metrics snapshot per scan, asks the watching callback, then under the lock records every group
 * and forgets those unseen for ten minutes. Track.Offer skips readings under a minute apart and
 * restarts a history after a gap over two minutes or a backwards step. Growing refuses a history
 * gone stale against the caller's clock and hands the rest to the pure Evaluate. Faults in either
 * entry point are swallowed.
 */
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Private working memory grown over consecutive minutes.
///
/// The judge in <see cref="Evaluate"/> refuses a single sample by construction.
/// This class only decides who gets looked at: it keeps a short history per
/// group and asks whether that history has that shape. Nothing here reads one
/// number and reports it.
///
/// The key is the group's key, so a restart under a new pid is still the same
/// group and its history is not thrown away.
/// </summary>
public sealed class GrowthWatch
{
    /// <summary>Sampling cadence: one private-byte reading per process per minute.</summary>
    public static readonly TimeSpan SampleEvery = TimeSpan.FromMinutes(1);

    /// <summary>How far back the history reaches. Sixty samples.</summary>
    public const int Capacity = 60;

    /// <summary>An ordinary tick gap. Up to here we are inside the window.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);

    /// <summary>No tick at all for this long and the group has left: nothing it did stands.</summary>
    public static readonly TimeSpan ForgetAfter = TimeSpan.FromMinutes(10);

    /// <summary>The span the judge is handed: thirty minutes, from first sample to last.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

    /// <summary>
    /// One group's history, a fixed ring in which _next is the slot to write and _count the filled
    /// slots, so once full each new sample overwrites the oldest.
    /// </summary>
    private sealed class Track
    {
        private readonly (DateTime At, long Bytes)[] _ring = new (DateTime, long)[Capacity];
        private int _next;
        private int _count;

        /// <summary>
        /// Set by Record on every snapshot that lists the group, even when Offer skips the reading;
        /// the forgetting rule compares against this, not against the newest ring entry.
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Called with every group, every recorded tick. Whether this one is kept is decided
        /// here, not by the caller: a gap too wide empties the ring, a gap too narrow is skipped.
        /// </summary>
        public void Offer(DateTime now, long bytes)
        {
            if (_count > 0)
            {
                // The newest entry sits just before _next; adding Capacity keeps the index
                // non-negative, e.g. with _next at 0 it is (0 - 1 + 60) % 60 = 59.
                var lastAt = _ring[(_next - 1 + Capacity) % Capacity].At;
                var gap = now - lastAt;
                // Exactly two minutes still counts as inside the window; only a strictly wider gap
                // resets.
                if (gap > MaxGap || gap < TimeSpan.Zero)
                {
                    // A gap no heartbeat explains: sleep, a frozen scan,
                    // a provider that began over. Start the history again.
                    _next = _count = 0;
                }
                else if (gap < SampleEvery)
                {
                    // The heartbeat runs once a minute; a caller that calls more
                    // often must not turn a half-second into a "two minutes" the
                    // judge would then accept.
                    return;
                }
            }

            // Reached for a first sample, right after a reset, or when the gap is from one to two
            // minutes inclusive.
            _ring[_next] = (now, bytes);
            _next = (_next + 1) % Capacity;
            // Once full, _count stays at Capacity and the write has replaced the oldest sample.
            if (_count < Capacity) _count++;
        }

        public List<(DateTime At, long Bytes)> Samples()
        {
            var l = new List<(DateTime, long)>(_count);
            // Slot of the oldest sample: with _next at 5 and _count at 60 the walk starts at slot
            // 5 and wraps through 59 to 4.
            var start = (_next - _count + Capacity) % Capacity;
            for (int i = 0; i < _count; i++) l.Add(_ring[(start + i) % Capacity]);
            return l;
        }
    }

    /// <summary>
    /// Guards _tracks and _lastObserved; every member that reads or writes them takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<bool> _watching;
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case keep separate histories.
    /// </summary>
    private readonly Dictionary<string, Track> _tracks = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot time of the last recorded Observe, null before the first; used only to detect time
    /// moving backwards.
    /// </summary>
    private DateTime? _lastObserved;

    /// <param name="watching">
    /// Asked at the top of every <see cref="Observe"/>: whether these samples
    /// mean anything about the machine. Consulted per tick, never remembered.
    /// </param>
    public GrowthWatch(Func<bool> watching) =>
        _watching = watching ?? throw new ArgumentNullException(nameof(watching));

    /// <summary>
    /// Private bytes the group is holding above what it held when the evidence
    /// began.
    /// </summary>
    public static (string key, object[] args) Line(Growth g)
    {
        ArgumentNullException.ThrowIfNull(g);
        // Returns the text key with the formatted Growth.Bytes as its single argument.
        return (RowTextKey, new object[] { Format.Bytes(g.Bytes) });
    }

    public const string RowTextKey = "Row_Growing";

    /// <summary>Minimum rise in bytes. Less than a gigabyte of climb is not growth.</summary>
    public const long MinRiseBytes = 1L << 30;

    /// <summary>Minimum rise relative to the start.</summary>
    public const double MinRisePercent = 50;

    /// <summary>At least this share of the steps must have gone up, not just ended above where they began.</summary>
    public const int MinSteadyPercent = 70;

    /// <summary>How many groups are currently held. Test surface for the forgetting rule.</summary>
    public int Count { get { lock (_gate) return _tracks.Count; } }

    /// <summary>
    /// The bytes as they stand now, oldest first.
    /// </summary>
    public IReadOnlyList<long> SamplesOf(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The result is a new list built under the lock, so callers read it without holding _gate;
        // an unknown key gives an empty list, not null.
        lock (_gate)
            return _tracks.TryGetValue(key, out var t)
                ? t.Samples().Select(s => s.Bytes).ToList()
                : new List<long>();
    }

    /// <summary>
    /// Called once per scan, after metrics. Records every group and forgets
    /// the ones that went away.
    /// </summary>
    public void Observe(MetricsSnapshot s)
    {
        if (s == null) return;
        try
        {
            // When this says false the snapshot is neither recorded nor used to forget groups.
            if (!SafeWatching()) return;
            // Uses the snapshot's own timestamp, not the wall clock, so ring spacing follows when
            // the metrics were taken.
            lock (_gate) Record(s.TakenUtc, s.Groups);
        }
        catch (Exception)
        {
            // Same rule as everywhere downstream of acquisition: remembering a
            // machine's growth must never become the scan's failure.
        }
    }

    /// <summary>
    /// What the group is holding that it was not, if the record says so - this
    /// scan included. Null when there is no record yet, when the record is too
    /// short to be a judgement, or when the group has left.
    ///
    /// The clock is read and compared here, not only in <see cref="Observe"/>,
    /// because the last sample can be from before a suspend: a laptop that
    /// slept an hour would otherwise keep "growing" until the process that
    /// wrote the sample had been alive that long again.
    /// </summary>
    public Growth? Growing(string key, DateTime nowUtc)
    {
        if (key == null) return null;
        try
        {
            lock (_gate)
            {
                if (!_tracks.TryGetValue(key, out var t)) return null;
                var s = t.Samples();
                // Under two samples Evaluate would refuse anyway; returning here skips the clock
                // check.
                if (s.Count < 2) return null;
                var last = s[^1];
                // A gap this wide is a judgement about time we asked no question about.
                if (nowUtc - last.At > MaxGap || nowUtc < last.At - MaxGap) return null;
                return Evaluate(s);
            }
        }
        catch (Exception)
        {
            // A fault while judging reports no growth instead of reaching the caller.
            return null;
        }
    }

    /// <summary>
    /// The judgement, free of the clock and the ring: given what was sampled and
    /// when, is this the shape of memory being taken. Pure, so the thresholds are
    /// exercised without sleeping.
    /// </summary>
    public static Growth? Evaluate(IReadOnlyList<(DateTime At, long Bytes)> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count < 2) return null;

        var last = samples[^1];
        // Walk back to the newest sample at least a window older than the last:
        // that one anchors the rise.
        int anchor = -1;
        // Starts one before the last and walks back, so the first match is the newest sample at
        // least Window older; across 45 one-minute samples it is the one thirty minutes before the
        // last.
        for (int i = samples.Count - 2; i >= 0; i--)
        {
            if (last.At - samples[i].At >= Window) { anchor = i; break; }
        }
        // A history shorter than Window in time, however many samples it has, gets no judgement.
        if (anchor < 0) return null;

        var first = samples[anchor];
        var risen = last.Bytes - first.Bytes;
        // Flat or falling memory gives a zero or negative rise and stops here.
        if (risen < MinRiseBytes) return null;
        // Both floors must hold: from 4 GiB a climb to 5.5 GiB clears the gigabyte but not the 50
        // percent, which needs 2 GiB.
        if (risen < first.Bytes * (MinRisePercent / 100.0)) return null;

        // Only steps from the anchor onward count; e.g. 30 steps need at least 21 non-falling
        // ones, since 21 * 100 = 2100 meets 30 * 70 = 2100.
        int steps = 0, up = 0;
        for (int i = anchor + 1; i < samples.Count; i++)
        {
            steps++;
            // Equal readings count as up, so a plateau does not break steadiness.
            if (samples[i].Bytes >= samples[i - 1].Bytes) up++;
        }
        // "Held" means the climb is not undone: most steps must not have fallen.
        if (steps == 0 || up * 100 < steps * MinSteadyPercent) return null;

        // Duration is last minus anchor, so at least Window and more when the samples are spaced
        // wider.
        return new Growth(first.Bytes, last.Bytes, last.At - first.At);
    }

    private void Record(DateTime now, IReadOnlyList<AppGroup> groups)
    {
        // Time that went backwards is not time this watch can compare snapshots
        // across: its history would put the older moment after the newer one.
        if (_lastObserved is { } prev && now < prev) _tracks.Clear();
        // Stored after the check so the next call compares against this snapshot.
        _lastObserved = now;

        foreach (var g in groups)
        {
            // A group seen for the first time gets an empty Track, whose first Offer always keeps
            // the reading.
            if (!_tracks.TryGetValue(g.Key, out var t)) _tracks[g.Key] = t = new Track();
            // Moves on every snapshot listing the group, so a group whose readings Offer keeps
            // skipping is still not forgotten.
            t.LastSeen = now;
            t.Offer(now, g.TotalPrivateBytes);
        }

        // A group not seen for ForgetAfter has gone away: drop its history.
        foreach (var k in _tracks.Where(kv => now - kv.Value.LastSeen > ForgetAfter)
                                 .Select(kv => kv.Key).ToList())
            _tracks.Remove(k);
    }

    /// <summary>
    /// The caller's answer to whether samples mean anything now, consulted fresh
    /// on every call. A fault anywhere under it counts as not watching.
    /// </summary>
    private bool SafeWatching()
    {
        // Runs outside the lock, once per Observe, never cached.
        try { return _watching(); }
        catch (Exception) { return false; }
    }
}
