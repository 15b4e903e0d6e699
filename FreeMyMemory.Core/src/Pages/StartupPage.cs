/*
 * Turns raw startup entries into what the Startup page shows. It gives a stable sort order, a
 * resource key for each source badge, whether a row matches a record this app keeps, and whether
 * Windows switched that row back on. It also estimates the memory and CPU of the row's running
 * processes. RecordIds builds the set that HasRecord looks up, and HasRecord's answer feeds
 * IsReverted. Measure resolves the launch target through TargetOf and Clean, builds one match
 * predicate and sums over the process groups it hits. ImpactText then renders that result through
 * a caller-supplied text fetcher, and all members are static with no shared state.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Pages
{
    /// <summary>What one Startup row costs while it's running.
    /// <see cref="StartupImpact.NotRunning"/> is the value for a row with no running process.</summary>
    public sealed record StartupImpact(bool Running, long PrivateBytes, double CpuPercent)
    {
        /// <summary>
        /// One shared instance. Measure returns it both when no predicate can be built and when no
        /// group matches, and record equality makes it equal to any other (false, 0, 0).
        /// </summary>
        public static readonly StartupImpact NotRunning = new(false, 0, 0);
    }

    /// <summary>The Startup page's pure logic: ids of the records this app keeps (the
    /// <see cref="Actions.TurnedOffStore"/> contract), the reverted check, the impact measure and its text.
    /// Never touches the Registry or the scheduler.</summary>
    public static class StartupPage
    {
        /// <summary>Opens Settings → Startup.</summary>
        public const string SettingsStartupUri = "ms-settings:startupapps";

        // The resource keys the page resolves at display time.
        public const string RevertedKey = "Startup_Reverted";
        public const string NotRunningKey = "Startup_NotRunning";
        /// <summary>
        /// ImpactText fills this format with the formatted private bytes as argument 0 and the
        /// formatted CPU percent as argument 1.
        /// </summary>
        public const string ImpactKey = "Startup_Impact";
        // The toggle's note when a declared rule forbids turning the row on.
        public const string BlockedByPolicyKey = "Startup_BlockedByPolicy";

        /// <summary>The resource key of a startup row's source badge; any source not listed takes the Store key.</summary>
        public static string SourceKey(StartupSource s) => s switch
        {
            StartupSource.RunKeyUser => "Startup_Source_RunUser",
            StartupSource.RunKeyMachine or StartupSource.RunKeyMachine32 => "Startup_Source_RunMachine",
            StartupSource.StartupFolderUser => "Startup_Source_FolderUser",
            StartupSource.StartupFolderCommon => "Startup_Source_FolderCommon",
            StartupSource.ScheduledTask => "Startup_Source_Task",
            _ => "Startup_Source_Store",
        };

        /// <summary>Every badge key, so the page-level translation test can prove each one resolves.</summary>
        public static IEnumerable<string> AllSourceKeys() =>
            Enum.GetValues<StartupSource>().Select(SourceKey).Distinct();

        /// <summary>The page's order: by Name under the current culture's IgnoreCase comparison,
        /// falling back to Id so equal names keep one order.</summary>
        public static IReadOnlyList<StartupEntry> Order(IEnumerable<StartupEntry> entries)
        {
            ArgumentNullException.ThrowIfNull(entries);
            // The ordinal Id tie-break fixes the order among same-named rows: two rows named
            // "Updater" with Ids "b" and "a" always come out "a" then "b", whatever the input
            // order. ToList materializes the sort once, so later enumeration does not re-sort.
            return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>The TurnedOff ItemIds among the records — Ordinal as the store's keys are compared.</summary>
        public static HashSet<string> RecordIds(IEnumerable<TurnedOffRecord> records)
        {
            ArgumentNullException.ThrowIfNull(records);
            // Duplicate ItemIds collapse into one set entry, and lookups are case-sensitive.
            return records.Select(r => r.ItemId).ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>Whether a row is one this app stopped — <c>sid</c> is the user whose inventory this is
        /// ("" for the machine-wide list).</summary>
        public static bool HasRecord(StartupEntry e, IReadOnlySet<string> recordIds, string sid)
        {
            ArgumentNullException.ThrowIfNull(e);
            ArgumentNullException.ThrowIfNull(recordIds);
            // A null sid is passed as the machine-wide "", so the lookup key for a user-less
            // inventory matches the one built for the machine list.
            return recordIds.Contains(TurnedOffStore.StartupItemId(e, sid ?? ""));
        }

        /// <summary>A packaged row this app turned off that shows as enabled again.</summary>
        public static bool IsReverted(StartupEntry e, bool hasRecord)
        {
            ArgumentNullException.ThrowIfNull(e);
            // A record plus Enabled only counts for PackagedApp rows; for any other source the
            // same pair returns false.
            return hasRecord && e.Enabled && e.Source == StartupSource.PackagedApp;
        }

        /// <summary>Whether a startup action came back reverted: a Failed outcome carrying the
        /// "use Settings" detail.</summary>
        public static bool IsReverted(ActionResult r)
        {
            ArgumentNullException.ThrowIfNull(r);
            // The detail must match this exact text, case-sensitively. A Failed result with any
            // other detail, or any non-Failed outcome, is not treated as reverted.
            return r.Outcome == ActionOutcome.Failed
                && r.Detail == "Windows didn't allow this — use Settings → Apps → Startup";
        }

        /// <summary>Measures one entry's program against the running apps. The target is the launch
        /// command (<see cref="StartupEntry.LauncherPayload"/> for a launcher-wrapped row, the
        /// <see cref="StartupEntry.ExePath"/> otherwise): a fully qualified target matches a process's fully
        /// qualified path (case-insensitive), else the exe file name is compared. A packaged row has no path:
        /// the package name and publisher id are matched against a segment of the process path. Only a group's
        /// root and members are checked; bytes and CPU sum over every matching group. <paramref name="skipKeys"/>
        /// holds group keys to leave out; null measures every group.</summary>
        public static StartupImpact Measure(StartupEntry e, IReadOnlyList<AppGroup> groups,
            IReadOnlySet<string>? skipKeys = null)
        {
            ArgumentNullException.ThrowIfNull(e);
            ArgumentNullException.ThrowIfNull(groups);

            // Stays null when neither branch can build a predicate, which sends the row straight
            // to NotRunning.
            Func<ProcessSample, bool>? match = null;
            var target = TargetOf(e);
            if (target is not null)
            {
                // Only a fully qualified target takes part in the path compare. A relative
                // "bin\app.exe" keeps just its file name "app.exe" for the name compare.
                var full = Path.IsPathFullyQualified(target) ? target : null;
                var exe = FileName(target);
                // An empty file name, as for a target ending in '\', leaves no predicate, so such
                // a row is never measured as running.
                if (exe.Length > 0)
                    match = p =>
                    {
                        // When both the target and the process path are fully qualified, the path
                        // compare decides alone. Target C:\A\x.exe against process D:\B\x.exe is
                        // false even though both are named x.exe, so the name fallback only runs
                        // when the process path is missing or relative.
                        if (full is not null)
                        {
                            var path = Clean(p.Path);
                            if (path is not null && Path.IsPathFullyQualified(path))
                                return string.Equals(path, full, StringComparison.OrdinalIgnoreCase);
                        }
                        return string.Equals(p.ExeName, exe, StringComparison.OrdinalIgnoreCase);
                    };
            }
            else if (e.Source == StartupSource.PackagedApp)
            {
                // The package's name and publisher id, matched against the WindowsApps folder of a process path.
                var parts = PackageParts(e);
                // A command without the name_..._publisher shape yields no parts and thus no
                // predicate.
                if (parts is { } pkg)
                    match = p => InPackage(Clean(p.Path), pkg.name, pkg.publisher);
            }
            if (match is null) return StartupImpact.NotRunning;

            long bytes = 0;
            double cpu = 0;
            var running = false;
            // Each group counts at most once, however many of its processes match. Its whole
            // TotalPrivateBytes and TotalCpuPercent are added, not just the matching process. For
            // example, two matching groups of 100 MB at 2% and 50 MB at 1.5% give 150 MB and 3.5%.
            foreach (var g in groups)
                if ((skipKeys is null || !skipKeys.Contains(g.Key))
                    && (match(g.Root) || g.Members.Any(match)))
                {
                    running = true;
                    bytes += g.TotalPrivateBytes;
                    // A NaN or infinite CPU sample adds 0, so the sum stays finite and can still
                    // be formatted.
                    cpu += double.IsFinite(g.TotalCpuPercent) ? g.TotalCpuPercent : 0;
                }
            return running ? new(true, bytes, cpu) : StartupImpact.NotRunning;
        }

        /// <summary>What to compare a row's program against: a launcher-wrapped command keeps only its real
        /// <c>*.exe</c> payload, since the running process is the inner exe. Non-exe wrap targets match nothing.
        /// Otherwise the ExePath, or null when the row has none (the packaged path is built apart).</summary>
        internal static string? TargetOf(StartupEntry e)
        {
            // LauncherPayload wins over ExePath. A payload such as "script.ps1" returns null
            // rather than falling back to ExePath, even when ExePath is set.
            if (Clean(e.LauncherPayload) is { } wrapped)
                return wrapped.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? wrapped : null;
            return Clean(e.ExePath);
        }

        /// <summary>A stored path/command with quotes stripped and environment variables expanded — '/' folded
        /// to '\' so the compares are slash-agnostic; null when nothing remains.</summary>
        private static string? Clean(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Outer whitespace is trimmed before the quotes, so "  \"%ProgramFiles%/App/a.exe\" "
            // loses both the spaces and the quotes, then has the variable expanded and '/' folded
            // to '\'.
            var full = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            // A value that was only quotes, such as "\"\"", trims to empty and returns null.
            return full.Length == 0 ? null : full.Replace('/', '\\');
        }

        /// <summary>The final path segment; the whole string when there's no separator (a bare command name).</summary>
        private static string FileName(string path)
        {
            // Only '\' is searched, which relies on Clean having already folded '/'; every target
            // reaching here comes from Clean.
            var i = path.LastIndexOf('\\');
            return i < 0 ? path : path[(i + 1)..];
        }

        /// <summary>A packaged row's (name, publisher) from its command: the name before the first '_', the
        /// publisher id after the last '_'; null when the command doesn't have that shape.</summary>
        private static (string name, string publisher)? PackageParts(StartupEntry e)
        {
            var full = e.Command;
            if (string.IsNullOrWhiteSpace(full)) return null;
            var first = full.IndexOf('_');
            var last = full.LastIndexOf('_');
            // A leading '_' (first == 0) or a trailing '_' is rejected. With a single '_' both
            // split at it, so "a_b" gives ("a", "b"). "Name.App_1.2.0_x64__pub" gives ("Name.App",
            // "pub").
            return first > 0 && last < full.Length - 1 ? (full[..first], full[(last + 1)..]) : null;
        }

        /// <summary>Whether a '\'-separated process path has a segment that starts with name_ and ends with
        /// _publisher (case-insensitive). A null path is never in the package.</summary>
        private static bool InPackage(string? path, string name, string publisher)
        {
            if (path == null) return false;
            // Any segment of the path can match, so a segment like "Name.App_1.2.0_x64__pub"
            // anywhere in the path counts.
            foreach (var segment in path.Split('\\'))
                if (segment.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)
                    && segment.EndsWith("_" + publisher, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The impact as the page prints it — <c>Startup_NotRunning</c> for an entry with no running
        /// group, else <c>Startup_Impact</c> with the sampled bytes and CPU.</summary>
        public static string ImpactText(StartupImpact impact, Func<string, string> text)
        {
            ArgumentNullException.ThrowIfNull(impact);
            ArgumentNullException.ThrowIfNull(text);
            // A running row with 0 bytes and 0% still gets the impact text, not the not-running
            // text; only Running picks the branch.
            return impact.Running
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, text(ImpactKey),
                    Format.Bytes(impact.PrivateBytes), Format.Percent(impact.CpuPercent))
                : text(NotRunningKey);
        }
    }
}
