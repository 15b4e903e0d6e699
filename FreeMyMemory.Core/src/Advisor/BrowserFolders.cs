/*
 * Builds, for the current user, the list of temporary folders and the roots under which browsers
 * keep default profiles. Temp entries come from the TEMP and TMP variables, the Temp folder under
 * local application data and the runtime's temp path, each also added in its long form when the
 * system long-name call spells it differently, so a short 8.3 path and its long path both appear.
 * Profile roots are fixed vendor subfolders under local and roaming application data, left out
 * when that base folder is unknown.
 */
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// The temporary folders of this user, and the folders browsers keep their
/// default profiles under.
/// </summary>
public sealed record BrowserFolders(IReadOnlyList<string> Temp, IReadOnlyList<string> Defaults)
{
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathNameW(string shortPath, char[] longPath, uint size);

    /// <summary>The folders as they are on this machine, for the current user.</summary>
    public static BrowserFolders Live()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Entries are not deduplicated; the same folder can appear more than once.
        var temp = new List<string>();

        void AddTemp(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            temp.Add(p);
            // A short 8.3 spelling names the same folder: keep the long one too.
            var full = LongPath(p);
            // The comparison ignores case, so a long form differing only in case is not added
            // again.
            if (full != null && !string.Equals(full, p, StringComparison.OrdinalIgnoreCase)) temp.Add(full);
        }

        AddTemp(Environment.GetEnvironmentVariable("TEMP"));
        AddTemp(Environment.GetEnvironmentVariable("TMP"));
        if (local.Length > 0) AddTemp(Path.Combine(local, "Temp"));
        // A failure reading the runtime's temp path leaves the list built so far instead of
        // failing the call.
        try { AddTemp(Path.GetTempPath()); }
        catch (Exception) { }

        var defaults = new List<string>();
        // GetFolderPath gives an empty string when the folder is unavailable; such bases are
        // skipped instead of becoming relative paths.
        if (local.Length > 0)
        {
            var underLocal = new[]
            {
                "Microsoft\\Edge", "Microsoft\\Edge Beta", "Microsoft\\Edge Dev", "Microsoft\\Edge SxS",
                "Google\\Chrome", "Google\\Chrome Beta", "Google\\Chrome Dev", "Google\\Chrome SxS",
                "BraveSoftware", "Chromium", "Vivaldi", "Mozilla\\Firefox",
            };
            defaults.AddRange(underLocal.Select(d => Path.Combine(local, d)));
        }
        if (roaming.Length > 0)
        {
            var underRoaming = new[] { "Opera Software", "Mozilla\\Firefox" };
            defaults.AddRange(underRoaming.Select(d => Path.Combine(roaming, d)));
        }

        return new BrowserFolders(temp, defaults);
    }

    private static string LongPath(string path)
    {
        try
        {
            var buffer = new char[1024];
            var length = GetLongPathNameW(path, buffer, (uint)buffer.Length);
            // Zero means the call failed, and a value at or above the buffer size is the size it
            // would need, so both give null instead of a truncated path.
            return length > 0 && length < buffer.Length ? new string(buffer, 0, (int)length) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
