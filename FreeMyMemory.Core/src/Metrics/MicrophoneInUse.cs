/*
 * Reports which processes are using the microphone right now, from the per-user ConsentStore
 * registry tree. Read walks that tree once. Desktop apps under NonPackaged are collected as
 * executable paths, and every other subkey is collected as a package family name; only entries
 * that pass the in-use check are kept. Pids then matches a process sample list against that
 * snapshot. A sample matches either by its exact path or by the package family that
 * PackageFamilyOf derives from a WindowsApps path. Every failure degrades to "nobody" or an empty
 * set instead of throwing.
 */
namespace FreeMyMemory.Core.Metrics;

using FreeMyMemory.Core.Model;
using Microsoft.Win32;

/// <summary>
/// Which programs currently hold the microphone, from the CapabilityAccessManager
/// ConsentStore. Every app whose privacy settings include microphone access gets a
/// key, so the mere presence of one proves nothing; what this reports on is the
/// LastUsedTimeStart/LastUsedTimeStop pair — start non-zero, stop zero — which is
/// only true while a use is actually in progress.
/// </summary>
public static class MicrophoneInUse
{
    public const string KeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private const string NonPackaged = "NonPackaged";

    public static MicrophoneUse Read()
    {
        // The Registry API is Windows-only, so other platforms report nobody instead of reaching
        // the registry calls below.
        if (!OperatingSystem.IsWindows())
        {
            return MicrophoneUse.Nobody;
        }
        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key means no app has ever recorded microphone access for this user.
            if (root is null)
            {
                return MicrophoneUse.Nobody;
            }

            // Two separate sets, because NonPackaged children name executables while every other
            // sibling names a package family.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in root.GetSubKeyNames())
            {
                if (name.Equals(NonPackaged, StringComparison.OrdinalIgnoreCase))
                {
                    using RegistryKey? flat = root.OpenSubKey(name);
                    if (flat is null)
                    {
                        continue;
                    }
                    // Each child of NonPackaged is one executable, e.g. "C:#Tools#rec.exe" is
                    // recorded as "C:\Tools\rec.exe".
                    foreach (string child in flat.GetSubKeyNames())
                    {
                        if (InUse(flat, child))
                        {
                            // The flat key writes '\' as '#'.
                            paths.Add(child.Replace('#', '\\'));
                        }
                    }
                    // The NonPackaged key is only a container, so it must never be tested as a
                    // family itself.
                    continue;
                }

                if (InUse(root, name))
                {
                    families.Add(name);
                }
            }
            return new MicrophoneUse(paths, families);
        }
        catch (Exception)
        {
            // Any registry failure part way through discards what was gathered, so callers see
            // either a full snapshot or nobody.
            return MicrophoneUse.Nobody;
        }
    }

    /// <summary>
    /// Whether a ConsentStore entry says its app is using the microphone right now.
    /// Both fields are Win32 FILETIME values; only the zero/non-zero shape is read.
    /// Values that are not 64-bit integers count as not in use.
    /// </summary>
    public static bool InUse(object lastUsedTimeStart, object lastUsedTimeStop)
    {
        // REG_QWORD values come back from the registry as long, so a missing value (null) or any
        // other value type fails the pattern and counts as not in use.
        return lastUsedTimeStop is long stop && stop == 0L
            && lastUsedTimeStart is long start && start != 0L;
    }

    /// <summary>
    /// Every process that holds the microphone: matched by executable path, and by
    /// package family for packaged apps, whose path lives under WindowsApps and is
    /// not guessable from the family alone.
    /// </summary>
    public static IReadOnlySet<int> Pids(IEnumerable<ProcessSample> processes, MicrophoneUse use)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(use);
        var pids = new HashSet<int>();
        // With nothing in use, return early and skip deriving a family for every process.
        if (use.Paths.Count == 0 && use.PackageFamilies.Count == 0)
        {
            return pids;
        }
        foreach (ProcessSample sample in processes)
        {
            string? path = sample.Path;
            // Processes whose path could not be read can match neither set.
            if (path is null || path.Length == 0)
            {
                continue;
            }
            if (!use.Paths.Contains(path))
            {
                // Family matching is only tried when the path itself is not listed.
                string? family = PackageFamilyOf(path);
                if (family is null || !use.PackageFamilies.Contains(family))
                {
                    continue;
                }
            }
            pids.Add(sample.Id.Pid);
        }
        return pids;
    }

    /// <summary>
    /// The package family a WindowsApps executable runs under:
    /// ...\WindowsApps\Publisher.Name_version_arch_resourceid_publisherid\exe gives
    /// Publisher.Name_publisherid. Null for anything outside WindowsApps or not a
    /// package layout at all.
    /// </summary>
    public static string? PackageFamilyOf(string path)
    {
        const string marker = @"\WindowsApps\";
        int i = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (i < 0)
        {
            return null;
        }
        string rest = path[(i + marker.Length)..];
        int slash = rest.IndexOf('\\');
        // Zero means the path ends in a backslash, or a backslash follows the marker directly;
        // either way there is no package folder.
        if (slash <= 0)
        {
            return null;
        }
        string[] fields = rest[..slash].Split('_');
        if (fields.Length < 3 || fields[0].Length == 0 || fields[^1].Length == 0)
        {
            return null;
        }
        return fields[0] + "_" + fields[^1];
    }

    private static bool InUse(RegistryKey parent, string subKey)
    {
        using RegistryKey? key = parent.OpenSubKey(subKey);
        // A subkey that cannot be opened counts as not in use rather than failing the whole read.
        return key is not null && InUse(key.GetValue("LastUsedTimeStart"), key.GetValue("LastUsedTimeStop"));
    }
}
