/*
 * Collects every sign-in startup item for one account into StartupEntry records and switches them
 * on or off. The constructor fixes which user hive, machine hive, Classes hive and two Startup
 * folders are read. List then runs each channel reader inside Guard, and all readers share one
 * publisher cache, so each executable's version resource is read once per listing. Every entry's
 * Id is its source, a pipe, and a channel key: a value name, a file name, a task path, or a
 * package family and app id. SetEnabled splits that Id apart again to send the change to
 * StartupApproved, the task's Enabled bit or the packaged app's State value.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Paths;
using FreeMyMemory.Core.Safety;
namespace FreeMyMemory.Core.Startup;
/// <summary>
/// Reads and toggles startup items across every channel. Channel coverage mirrors
/// Sysinternals Autoruns: per-user and per-machine Run keys (64/32-bit), the per-user and
/// common Startup folders, MSIX/packaged-app run-at-logon flags, scheduled tasks with a
/// logon trigger, and the StartupApproved overlay that is how Explorer and Task Manager
/// themselves switch an item off.
///
/// Switching an item off never deletes it and never touches the command on its event: the
/// disabled flag lives in a parallel StartupApproved value the next logon checks, so the
/// original line is still there to restore. A scheduled task is switched by its own Enabled
/// bit and a packaged app by its own State value.
/// </summary>
public sealed partial class StartupRepository : IStartupRepository, IDisposable
    {
    /// <summary>
    /// Accepts only S-1- followed by one or more dash-separated runs of digits, so a value later
    /// joined into ProfileList\{sid} or {sid}_Classes cannot carry a backslash or other path
    /// characters.
    /// </summary>
    [GeneratedRegex(@"^S-1-\d+(-\d+)+$")]
    private static partial Regex SidPattern();
    private const string Cv = @"Software\Microsoft\Windows\CurrentVersion";
    private const string Run64 = Cv + @"\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"; // 32-bit process to 64-bit hive
    /// <summary>
    /// Ends with a backslash so the sub name from ApprovedLocation ("Run", "Run32" or
    /// "StartupFolder") is appended directly.
    /// </summary>
    private const string ApprovedBase = Cv + @"\Explorer\StartupApproved\";
    /// <summary>
    /// Relative to the Classes root held in _classes, not to the user hive, which is why packaged
    /// reading and toggling need _classes to be non-null.
    /// </summary>
    private const string PackagedBase = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";
    private const string PackagesBase = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"; // under the same Classes hive
    /// <summary>
    /// ReadPackaged reads Enabled and EnabledByPolicy as on, DisabledByPolicy as off and blocked,
    /// DisabledByUser as plain off, and any other value as off but allowed to be turned on.
    /// </summary>
    private const int PackagedOffByDefault = 0, PackagedEnabled = 2, PackagedDisabledByUser = 1, PackagedDisabledByPolicy = 3, PackagedEnabledByPolicy = 4;

    /// <summary>
    /// Null for the signed-in account and always null from the test constructor; CurrentUserNames
    /// uses it to choose whose SID scheduled tasks are matched against.
    /// </summary>
    private readonly string? _forSid;
    private readonly RegistryKey _user;    // HKCU when listing the signed-in user, else the account's own hive
    private readonly RegistryKey _machine; // always HKLM
    private readonly RegistryKey? _classes; // HKCU's Software\Classes, or the account hive's
    private readonly string _userFolder, _commonFolder;
    /// <summary>
    /// _ownsKeys is set only by the public constructor, and Dispose checks it.
    /// </summary>
    private readonly bool _includeScheduledTasks, _ownsKeys;
    private readonly DisplayNames _names = DisplayNames.Default;

    /// <summary>
    /// <paramref name="forSid"/> names another account whose registry hive is already
    /// loaded. Only the hive is read from the other account, not the filesystem: its
    /// Startup folder is found from its own hive, with the profile path from ProfileList,
    /// so this needs no access to another account's files. Null is the signed-in account.
    /// </summary>
    public StartupRepository(string? forSid = null)
        {
        // Runs before the SID is checked or any key is opened, so when it throws nothing has been
        // acquired.
        DemoGuard.ThrowIfOn("open the startup sources for writing");
        // Validated before it is used to build registry paths below.
        if (forSid != null && !SidPattern().IsMatch(forSid))
            throw new ArgumentException("Not a SID.", nameof(forSid));
        _forSid = forSid;
        _includeScheduledTasks = true;
        _ownsKeys = true;
        // The 64-bit view is asked for explicitly so a 32-bit process still reads the native hive;
        // the 32-bit Run entries are read through the Run32 path instead.
        _machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (forSid is null)
            {
            _user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // Opened writable because SetPackagedEnabled writes beneath it; if the key is absent
            // this is null, and packaged apps are then neither listed nor toggled.
            _classes = _user.OpenSubKey(@"Software\Classes", writable: true);
            // For the signed-in account, the process's own environment already names the right
            // Startup folder.
            _userFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            }
        else
            {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            // A loaded hive appears under HKEY_USERS by its SID; an absent one makes OpenSubKey
            // return null, and construction then fails.
            _user = OpenWritableOrReadOnly(users, forSid) ?? throw new InvalidOperationException($"The registry hive for {forSid} is not loaded.");
            // The account's Classes data is a separate loaded key named with a _Classes suffix; if
            // it is missing, only the packaged-app channel is lost.
            _classes = OpenWritableOrReadOnly(users, forSid + "_Classes");
            // Worked out from registry values alone, so no file under the other profile is
            // touched.
            _userFolder = ResolveUserStartupFolder(_user, _machine, forSid);
            }
        // The common Startup folder is shared by every account, so it comes from this process in
        // both branches.
        _commonFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        }

    /// <summary>Test seam.</summary>
    internal StartupRepository(RegistryKey userRoot, RegistryKey machineRoot, RegistryKey? classesRoot,
        string userStartupFolder, string commonStartupFolder, bool includeScheduledTasks, DisplayNames? names = null)
        {
        // Keys passed in here stay the caller's: _ownsKeys remains false and _forSid null, so
        // Dispose closes nothing, and task scope is matched against the process's own user.
        _names = names ?? DisplayNames.Default;
        _user = userRoot;
        _machine = machineRoot;
        _classes = classesRoot;
        _userFolder = userStartupFolder;
        _commonFolder = commonStartupFolder;
        _includeScheduledTasks = includeScheduledTasks;
        }

    public void Dispose()
        {
        // A store built by a test owns no keys of its own: the caller made them and the
        // caller's using is the thing that disposes them.
        if (!_ownsKeys)
            return;
        // Only reached for keys that the public constructor opened itself.
        _user.Dispose();
        _machine.Dispose();
        _classes?.Dispose();
        }

    /// <summary>
    /// Writable when the hive grants it, read-only when it does not.
    /// A read-only root still fails only on the write, not on any of listing or reading.
    /// </summary>
    private static RegistryKey? OpenWritableOrReadOnly(RegistryKey parent, string name)
    {
        try
            {
            // A missing key returns null here rather than throwing, and the constructor treats
            // that as a hive that is not loaded.
            return parent.OpenSubKey(name, writable: true);
            }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
            // This second attempt is not wrapped, so if even read access is refused, the exception
            // reaches the constructor.
            return parent.OpenSubKey(name);
            }
    }

    /// <summary>
    /// The Startup folder for an account that is not this process's: the profile path comes
    /// from ProfileList, the Startup folder from the account's User Shell Folders, with the
    /// default layout where either is missing. Nothing here reads beneath the profile.
    /// </summary>
    private static string ResolveUserStartupFolder(RegistryKey user, RegistryKey machine, string sid)
    {
        string? profile = null;
        // ProfileImagePath is read unexpanded and then expanded against this process's
        // environment.
        using (var list = machine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}"))
            if (list?.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string p)
                profile = Environment.ExpandEnvironmentVariables(p);
        // With no ProfileList entry, the profile falls back to the default layout: the account's
        // own folder under Users on SystemDrive, or on C: when that variable is unset. An account
        // Windows cannot name throws, as a hive that is not loaded does.
        profile ??= Path.Combine((Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + @"\", "Users",
            new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value.Split('\\')[^1]);
        string? raw = null;
        // Read unexpanded from the account's own hive, because the %USERPROFILE% in it refers to
        // that account, not to this process.
        using (var folders = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
            raw = folders?.GetValue("Startup", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        raw ??= @"%USERPROFILE%\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup";
        // Replaced by hand before any general expansion, which would otherwise use this process's
        // USERPROFILE; e.g. with profile D:\Profiles\acct the default becomes
        // D:\Profiles\acct\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup.
        string replaced = raw.Replace("%USERPROFILE%", profile, StringComparison.OrdinalIgnoreCase);
        // %APPDATA% is mapped in the same way, to the account's AppData\Roaming rather than this
        // process's.
        if (replaced.Contains("%APPDATA%", StringComparison.OrdinalIgnoreCase))
            replaced = replaced.Replace("%APPDATA%", Path.Combine(profile, @"AppData\Roaming"), StringComparison.OrdinalIgnoreCase);
        // Any variables still left are expanded with this process's environment.
        return Environment.ExpandEnvironmentVariables(replaced);
    }

    /// <summary>
    /// Callers going through the interface never see tasks under the \Microsoft folder.
    /// </summary>
    IReadOnlyList<StartupEntry> IStartupRepository.List() => List(includeMicrosoftTasks: false);

    /// <summary>
    /// Entries come back in channel order: user Run, machine Run, machine Run32, user folder,
    /// common folder, packaged apps, then tasks. Nothing removes duplicates across channels, so one
    /// program started two ways is listed twice.
    /// </summary>
    public IReadOnlyList<StartupEntry> List(bool includeMicrosoftTasks = false)
        {
        var items = new List<StartupEntry>();
        // Keyed by executable path, ignoring case, and created fresh on every call, so a file that
        // has changed is read again on the next List.
        var publishers = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Each channel is read on its own. A channel that refuses access or does not
        // exist yields nothing rather than failing the whole list - the others are still
        // worth showing.
        Guard(() => ReadRunKey(items, publishers, _user, Run64, StartupSource.RunKeyUser, StartupScope.PerUser));
        Guard(() => ReadRunKey(items, publishers, _machine, Run64, StartupSource.RunKeyMachine, StartupScope.AllUsers));
        Guard(() => ReadRunKey(items, publishers, _machine, Run32, StartupSource.RunKeyMachine32, StartupScope.AllUsers));
        Guard(() => ReadFolder(items, publishers, _userFolder, StartupSource.StartupFolderUser, StartupScope.PerUser));
        Guard(() => ReadFolder(items, publishers, _commonFolder, StartupSource.StartupFolderCommon, StartupScope.AllUsers));
        Guard(() => ReadPackaged(items));
        // The test constructor can turn this off so that a listing never reaches the real Task
        // Scheduler.
        if (_includeScheduledTasks)
            Guard(() => ReadTasks(items, publishers, includeMicrosoftTasks));
        return items;
        }

    /// <summary>
    /// Entries a channel added before it threw stay in the list; only OutOfMemoryException escapes.
    /// </summary>
    private static void Guard(System.Action read)
        { try { read(); } catch (Exception ex) when (ex is not OutOfMemoryException) { /* a channel the account cannot read contributes nothing */ } }

    /// <summary>
    /// e.g. source RunKeyUser with value name Updater gives "RunKeyUser|Updater"; a task gives
    /// "ScheduledTask|\Vendor\Updater". SetEnabled depends on this prefix form.
    /// </summary>
    private static string Id(StartupSource source, string key) => $"{source}|{key}";

    /// <summary>
    /// Splits an autorun command into the file it runs and the arguments after it, handling
    /// a quoted path - which most installers write, and which a naive split-on-first-space
    /// gets wrong.
    /// </summary>
    private static (string Exe, string Args) ParseCommand(string? command) => StartupCommand.Parse(command);

    private StartupEntry Build(Dictionary<string, string?> publishers, string key, StartupSource source, string name,
        string? command, bool enabled, DateTime? disabledAt, StartupScope scope)
        {
        // The publisher is looked up from the parsed executable, not from the full command, so
        // arguments never affect the cache key.
        var (exe, args) = ParseCommand(command);
        return new(Id(source, key), source, name, command, exe, PublisherOf(publishers, exe), enabled, disabledAt, scope,
            StartupCommand.LauncherPayload(exe, args));
        }

    // ------------------------------------------------------------------ reading

    private (RegistryKey Approvals, string Sub)? ApprovedLocation(StartupSource source) => source switch
        {
        StartupSource.RunKeyUser => (_user, "Run"),
        StartupSource.RunKeyMachine => (_machine, "Run"),
        StartupSource.RunKeyMachine32 => (_machine, "Run32"),
        StartupSource.StartupFolderUser => (_user, "StartupFolder"),
        StartupSource.StartupFolderCommon => (_machine, "StartupFolder"),
        _ => null, // tasks and packaged apps carry their own switch, not StartupApproved
        };

    private (bool enabled, DateTime? at) ReadApproved(StartupSource source, string name)
        {
        // Tasks and packaged apps have no location, so here they always count as enabled with no
        // time.
        if (ApprovedLocation(source) is not { } location)
            return (true, null);
        var (parent, sub) = location;
        using var k = parent.OpenSubKey(ApprovedBase + sub);
        // A missing StartupApproved key or value reaches Decode as null, so Decode alone decides
        // what a missing flag means.
        return StartupApproved.Decode(k?.GetValue(name) as byte[]);
        }

    private void ReadRunKey(List<StartupEntry> into, Dictionary<string, string?> publishers, RegistryKey root, string sub,
        StartupSource source, StartupScope scope)
    {
        // A Run key that does not exist adds nothing.
        using var run = root.OpenSubKey(sub);
        if (run is null)
            return;
        foreach (var name in run.GetValueNames())
            {
            if (name.Length == 0)
                continue; // the Default value is a path, not an entry
            // Only string and expand-string values are treated as commands; binary or numeric
            // values are skipped.
            var kind = run.GetValueKind(name);
            if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))
                continue;
            // Read unexpanded so the command is shown as stored; a value removed between
            // enumeration and read yields an empty command.
            string command = run.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            // The approval flag is looked up under exactly the same name as the Run value.
            var (enabled, at) = ReadApproved(source, name);
            into.Add(Build(publishers, name, source, name, command, enabled, at, scope));
            }
    }

    private void ReadFolder(List<StartupEntry> into, Dictionary<string, string?> publishers, string folder,
        StartupSource source, StartupScope scope)
    {
        if (!Directory.Exists(folder))
            return;
        // Only files directly in the folder are listed; subfolders are not searched.
        foreach (var path in Directory.EnumerateFiles(folder))
            {
            string file = Path.GetFileName(path);
            // desktop.ini is the folder's own settings file; hidden or system files are
            // never something to try to switch off, so neither ever listed.
            if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                continue;
            if ((File.GetAttributes(path) & (FileAttributes.System | FileAttributes.Hidden)) != 0)
                continue;
            // By default the command is the file itself, quoted when its path holds a space.
            string command = Quote(path);
            // A shortcut that resolves is replaced by its target and arguments, e.g. target
            // C:\Program Files\App\app.exe with args -min becomes "C:\Program Files\App\app.exe"
            // -min; empty arguments leave no trailing space. An unresolved shortcut keeps its own
            // path.
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && ShellLinkResolver.Resolve(path) is { } link)
                command = (Quote(link.Target) + " " + link.Args).TrimEnd();
            // The approval flag is keyed on the full file name with its extension, while the name
            // shown drops the extension.
            var (enabled, at) = ReadApproved(source, file);
            into.Add(Build(publishers, file, source, Path.GetFileNameWithoutExtension(file), command, enabled, at, scope));
            }
    }

    /// <summary>
    /// Wraps the path only when it has a space and is not already quoted; C:\a.exe is returned
    /// unchanged.
    /// </summary>
    private static string Quote(string path)
        => path.Contains(' ') && !path.StartsWith('"') ? "\"" + path + "\"" : path;

    private void ReadPackaged(List<StartupEntry> into)
    {
        if (_classes is null)
            return;
        using var sysApp = _classes.OpenSubKey(PackagedBase);
        if (sysApp is null)
            return;
        // One subkey per package family; beneath each, one subkey per app id, holding a DWORD
        // State.
        foreach (var pfn in sysApp.GetSubKeyNames())
            {
            using var pkg = sysApp.OpenSubKey(pfn);
            if (pkg is null)
                continue;
            // Each app id becomes its own entry with Id PackagedApp|family|id; SetEnabled removes
            // the first part, and SetPackagedEnabled splits the rest at its first pipe.
            foreach (var id in pkg.GetSubKeyNames())
                {
                using var app = pkg.OpenSubKey(id);
                // An app with no State, or a State that is not a DWORD, is not listed.
                if (app?.GetValue("State") is not int state)
                    continue;
                // FindPackage is handed over as a callback, so DisplayNames decides whether the
                // repository is consulted at all.
                string name = _names.ForPackage(pfn, FindPackage);
                var (enabled, allowed, blocked) = state switch
                    {
                    PackagedEnabled or PackagedEnabledByPolicy => (true, false, false),
                    PackagedDisabledByUser => (false, false, false),
                    PackagedDisabledByPolicy => (false, false, true),
                    _ /* OffByDefault */ => (false, true, false),
                    };
                // The package family name stands in for the command; there is no file of
                // its own to point at, so neither the executable nor a publisher is given.
                into.Add(new($"{StartupSource.PackagedApp}|{pfn}|{id}", StartupSource.PackagedApp, name, pfn,
                    null, null, enabled, null, StartupScope.PerUser,
                    null, allowed, blocked));
                }
            }
    }

    /// <summary>
    /// Finds the package's repository entry: the exact key when there is one, else the
    /// highest version whose name shares the family's prefix and publisher suffix.
    /// </summary>
    private PackageDisplayName? FindPackage(string key)
    {
        if (_classes is null)
            return null;
        using var repo = _classes.OpenSubKey(PackagesBase);
        if (repo is null)
            return null;
        string? match = null;
        // An exact match on the key is tried before any prefix search.
        using (var exact = repo.OpenSubKey(key))
            if (exact is not null)
                match = key;
        if (match is null)
            {
            int first = key.IndexOf('_');
            int last = key.LastIndexOf('_');
            // Needs an underscore that is neither the first nor the last character; keys such as
            // "_x", "x_" or ones with no underscore give no match.
            if (first <= 0 || last >= key.Length - 1)
                return null;
            string prefix = key[..(first + 1)], suffix = key[last..];
            match = repo.GetSubKeyNames()
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => Version.TryParse(n[prefix.Length..].Split('_')[0], out var v) ? v : new()) // highest version last
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                .LastOrDefault();
            if (match is null)
                return null;
            }
        using var pkg = repo.OpenSubKey(match);
        // DisplayName is null when the value or the subkey is missing; the matched key name is
        // returned either way.
        return new PackageDisplayName(match, pkg?.GetValue("DisplayName") as string);
        }

    private void ReadTasks(List<StartupEntry> into, Dictionary<string, string?> publishers, bool includeMicrosoft)
    {
        // One Task Scheduler connection serves the whole walk and is disposed when the listing
        // ends.
        using var ts = new TaskService();
        // The account's names are worked out once per listing, not once per task.
        var me = CurrentUserNames();
        Walk(ts.RootFolder);

        void Walk(TaskFolder folder)
            {
            // Returning here also skips every subfolder, because the recursion below is never
            // reached.
            if (!includeMicrosoft && IsMicrosoftFolder(folder.Path))
                return;
            foreach (var task in folder.Tasks)
                {
                try
                    {
                    var entry = ToEntry(task, me, publishers);
                    if (entry is not null)
                        into.Add(entry);
                    }
                catch (Exception ex) when (ex is not OutOfMemoryException) { /* a task that cannot be read is skipped */ }
                finally
                    {
                    // Each task object is disposed whether it became an entry, was skipped, or
                    // failed to read.
                    task.Dispose();
                    }
                }
            // Depth-first: a folder's own tasks are added before those of its subfolders.
            foreach (TaskFolder sub in folder.SubFolders)
                Walk(sub);
            }
    }

    /// <summary>
    /// Matches \Microsoft and everything beneath it, but not a sibling such as \MicrosoftX.
    /// </summary>
    private static bool IsMicrosoftFolder(string path)
        => path.Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every task with at least one logon trigger - that is the set that runs at signing
    /// in, which is what a "startup" tab means.
    /// </summary>
    private StartupEntry? ToEntry(Microsoft.Win32.TaskScheduler.Task task, HashSet<string> me, Dictionary<string, string?> publishers)
    {
        TaskDefinition def = task.Definition;
        // Only the first logon trigger is used to decide scope; other logon triggers on the same
        // task are ignored.
        LogonTrigger? logon = def.Triggers.OfType<LogonTrigger>().FirstOrDefault();
        if (logon is null)
            return null;
        ExecAction? exec = def.Actions.OfType<ExecAction>().FirstOrDefault();
        // The first exec action supplies the command; a task with no exec action is still listed,
        // with an empty command.
        string command = exec is null ? "" : (Quote(exec.Path ?? "") + " " + exec.Arguments).TrimEnd();
        // PerUser when the principal is this account, or when there is no principal and the
        // trigger names this account; anything else, including a trigger with no user, counts as
        // AllUsers.
        StartupScope scope = IsMe(me, def.Principal.UserId) || (string.IsNullOrEmpty(def.Principal.UserId) && IsMe(me, logon.UserId))
            ? StartupScope.PerUser : StartupScope.AllUsers;
        // The task path is the key that SetTaskEnabled looks up later; tasks carry no disabled
        // time.
        return Build(publishers, task.Path, StartupSource.ScheduledTask, task.Name, command, task.Enabled, null, scope);
    }

    /// <summary>
    /// A task with no principal is matched on its logon trigger's user, which can be
    /// recorded as either an account name or a SID - so a SID-shaped value is checked the
    /// same as an account-shaped one.
    /// </summary>
    private static bool IsMe(HashSet<string> me, string? userId) => !string.IsNullOrEmpty(userId) && me.Contains(userId);

    private HashSet<string> CurrentUserNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
            {
            // The process's own SID for the signed-in account, otherwise the SID given to the
            // constructor.
            var sid = _forSid is null ? WindowsIdentity.GetCurrent().User! : new SecurityIdentifier(_forSid);
            names.Add(sid.Value);
            try
                {
                string acct = sid.Translate(typeof(NTAccount)).Value;
                names.Add(acct);
                int slash = acct.LastIndexOf('\\');
                if (slash >= 0)
                    names.Add(acct[(slash + 1)..]);
                }
            catch (IdentityNotMappedException) { }
            }
        catch (Exception ex) when (ex is ArgumentException or SystemException) { }
        return names;
    }

    /// <summary>
    /// The file's own CompanyName. Environment-variable paths are expanded first, since
    /// GetVersionInfo does not expand them. Cached per file because it is a file read.
    /// </summary>
private static string? PublisherOf(Dictionary<string, string?> cache, string exePath)
    {
    // A blank path gives null and is not cached.
    if (string.IsNullOrWhiteSpace(exePath))
        return null;
    // Null results are cached too, so a missing file or a file without a version resource is
    // probed only once per listing.
    if (cache.TryGetValue(exePath, out var cached))
        return cached;
    string? publisher = null;
    try
        {
        if (Resolve(exePath) is { } resolved)
            publisher = FileVersionInfo.GetVersionInfo(resolved).CompanyName?.Trim();
        }
    catch (Exception)
        {
        // a broken version resource is not worth failing an entry over
        }
    // A CompanyName that is only whitespace trims to empty and is stored as null.
    if (string.IsNullOrEmpty(publisher))
        publisher = null;
    cache[exePath] = publisher;
    return publisher;
    }

    private static string? Resolve(string exePath)
    {
        string expanded = PathNormalizer.Expand(exePath);
        // A rooted path is used only if that exact file exists.
        if (Path.IsPathRooted(expanded))
            return File.Exists(expanded) ? expanded : null;
        // A bare name such as rundll32.exe is looked for only in the System directory; PATH is not
        // searched.
        string inSystem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), expanded);
        return File.Exists(inSystem) ? inSystem : null;
    }

    // ------------------------------------------------------------------ toggling

    public void SetEnabled(StartupEntry e, bool enabled)
    {
        DemoGuard.ThrowIfOn("turn a startup item on or off");
        ArgumentNullException.ThrowIfNull(e);
        StartupSource source = e.Source;
        string prefix = source + "|";
        if (!e.Id.StartsWith(prefix, StringComparison.Ordinal))
            throw new ArgumentException("The entry's Id does not match its Source.", nameof(e));
        // e.g. Id ScheduledTask|\Vendor\Updater with source ScheduledTask yields key
        // \Vendor\Updater; a mismatch throws before anything is changed.
        string key = e.Id[prefix.Length..];
        switch (e.Source)
            {
            case StartupSource.ScheduledTask:
                SetTaskEnabled(key, enabled);
                break;
            case StartupSource.PackagedApp:
                // A policy-blocked app is not turned on here.
                if (enabled && e.BlockedByPolicy)
                    throw new InvalidOperationException("This startup app is blocked by policy and can't be turned on here.");
                SetPackagedEnabled(key, enabled);
                break;
            default:
                // Run keys and Startup folders change only their approval overlay; the command
                // value and the file are left as they are.
                SetApproved(e.Source, key, enabled);
                break;
            }
    }

    /// <summary>
    /// Writes the StartupApproved value Explorer checks, stamped with the current time,
    /// unless it already says what is asked.
    /// </summary>
    private void SetApproved(StartupSource source, string name, bool enabled)
    {
        DemoGuard.ThrowIfOn("write StartupApproved");
        // Tasks and packaged apps have no location, so sending them here throws.
        var (parent, sub) = ApprovedLocation(source) ?? throw new InvalidOperationException($"{source} has no StartupApproved location.");
        // Creates the StartupApproved key when it is missing, which needs write access on the user
        // or machine root.
        using var k = parent.CreateSubKey(ApprovedBase + sub)!;
        var (wasEnabled, _) = StartupApproved.Decode(k.GetValue(name) as byte[]);
        // Enabling an item with no value writes nothing as long as the decoded state already reads
        // as enabled; disabling always writes a value when none exists.
        if (wasEnabled == enabled && (k.GetValue(name) is not null || enabled))
            return;
        // The time is stored in UTC.
        k.SetValue(name, StartupApproved.Encode(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
    }

    private static void SetTaskEnabled(string path, bool enabled)
    {
        DemoGuard.ThrowIfOn("turn a scheduled task on or off");
        using var ts = new TaskService();
        // A task removed since the list was read throws here instead of being recreated.
        using var task = ts.GetTask(path) ?? throw new InvalidOperationException($"The scheduled task '{path}' no longer exists.");
        // The task is saved only when its Enabled bit actually changes.
        if (task.Enabled != enabled)
            task.Enabled = enabled;
    }

    private void SetPackagedEnabled(string key, bool enabled)
    {
        DemoGuard.ThrowIfOn("turn a packaged app's startup on or off");
        // A split limit of two keeps any further pipes inside the app id.
        var parts = key.Split('|', 2);
        if (parts.Length != 2 || _classes is null)
            throw new InvalidOperationException("The packaged app entry is not available.");
        using var app = _classes.OpenSubKey($@"{PackagedBase}\{parts[0]}\{parts[1]}", writable: true)
                        ?? throw new InvalidOperationException($"The packaged app '{parts[0]}' no longer exists.");
        // The live State is checked again, since the entry's BlockedByPolicy may be stale by now.
        if (enabled && app.GetValue("State") is int blocked && blocked == PackagedDisabledByPolicy)
            throw new InvalidOperationException("This startup app is blocked by policy and can't be turned on here.");
        // Only the user-level values are ever written; the policy values are never set here.
        int newState = enabled ? PackagedEnabled : PackagedDisabledByUser;
        object? prior = app.GetValue("State");
        app.SetValue("State", newState, RegistryValueKind.DWord);
        // Reading it back catches a value that did not take: the prior value is put back
        // and the caller hears about it rather than being shown a toggle that did not take.
        if (app.GetValue("State") is not int applied
            || (enabled ? applied is not (PackagedEnabled or PackagedEnabledByPolicy) : applied is (PackagedEnabled or PackagedEnabledByPolicy)))
            {
            // With no earlier DWORD to restore, the value written is left as it is, and the
            // exception is still thrown.
            if (prior is int put)
                app.SetValue("State", put, RegistryValueKind.DWord);
            throw new StartupChangeRevertedException();
            }
    }
}
