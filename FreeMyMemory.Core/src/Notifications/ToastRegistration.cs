/*
 * Writes, inspects and removes the per-user records that let Windows show this app's toasts and
 * route clicks back to it: an AppUserModelId key naming the app and its activator class, a CLSID
 * key whose LocalServer32 command relaunches the exe with a toast flag, and a folder for the icon.
 * All registry work goes through the root key given to the constructor and all files through the
 * given local app data folder. Register writes both keys; OwnerOf reads the command back to tell
 * whose exe it starts; RemoveIfThisCopy removes only when it is the caller's. Remove runs each
 * deletion as its own step and reports what was removed and what failed.
 */
using System.Text;
using Microsoft.Win32;

namespace FreeMyMemory.Core.Notifications;

// The classic desktop toast's per-user registration, in plain registry + file terms so it's
// testable against a test key and a temp folder.
//
// Everything lives under HKCU (no admin rights) and is removed by Settings' "Reset toast
// registration", the COM server key only when its command is ours.
public sealed class ToastRegistration
{
    // The display name the toast's attribution shows — registered as DisplayName too, so the
    // two agree, while the AUMID below is the toast's key.
    public const string DisplayName = "FreeMyMemory";

    // The toast banner's icon background.
    public const string IconBackgroundColor = "FFDDDDDD";

    public const string Aumid = "FreeMyMemory.App";
    /// <summary>
    /// The key path ends in the same text as Aumid, so the two have to change together.
    /// </summary>
    public const string AumidKey = @"Software\Classes\AppUserModelId\FreeMyMemory.App";

    // Derived from the AUMID, so every copy writes the same one; Guid's own lowercase form.
    public static readonly string Clsid = ClsidFor(Aumid);
    /// <summary>
    /// Braces are added here because Clsid holds the bare hyphenated form.
    /// </summary>
    public static string ClsidKey => @"Software\Classes\CLSID\{" + Clsid + "}";

    // The LocalServer32 command's argument: it lets the launcher tell a toast activation from
    // a real start.
    const string ActivatedSuffix = "\" -ToastActivated";

    /// <summary>
    /// Neither field is disposed by this class; whoever passed them keeps ownership.
    /// </summary>
    readonly RegistryKey _userRoot;
    readonly string _localAppData;

    // The production root is HKEY_CURRENT_USER; a test fixture passes its own key instead.
    public ToastRegistration()
        : this(Registry.CurrentUser, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) { }

    /// <summary>
    /// A blank folder is rejected up front, since every file and folder path below is built from
    /// it.
    /// </summary>
    public ToastRegistration(RegistryKey userRoot, string localAppData)
    {
        ArgumentNullException.ThrowIfNull(userRoot);
        if (string.IsNullOrWhiteSpace(localAppData))
            throw new ArgumentException("The folder is required.", nameof(localAppData));
        _userRoot = userRoot;
        _localAppData = localAppData;
    }

    // The AUMID's own subfolder under ToastNotificationManagerCompat\Apps.
    public string AppFolder =>
        Path.Combine(PackageFolder, "Apps", Aumid);

    // The registered IconUri's target.
    public string IconFile =>
        Path.Combine(AppFolder, "Icon.png");

    /// <summary>
    /// The shared parent of every app's folder; Remove deletes it only once it is empty.
    /// </summary>
    string PackageFolder =>
        Path.Combine(_localAppData, "ToastNotificationManagerCompat");

    // The command the COM server key runs: the exe path quoted, then the toast flag.
    public static string ServerCommand(string exePath) =>
        "\"" + exePath.Trim().Trim('"') + ActivatedSuffix;

    /// <summary>
    /// True whenever the AUMID key opens, even if the CLSID key or its command is absent.
    /// </summary>
    public bool IsRegistered()
    {
        try
        {
            using var key = _userRoot.OpenSubKey(AumidKey);
            // Deliberately a key check only; Register fixes the icon file when it runs again.
            return key is not null;
        }
        catch (Exception)
        {
            // A key that can't be read counts as not registered.
            return false;
        }
    }

    public void Register(string exePath)
    {
        // The DemoGuard check comes before the argument check and before any key is opened.
        Demo.DemoGuard.ThrowIfOn("register for toasts");
        // The path is trimmed and stripped of quotes before being requoted, so C:\Apps\x.exe and
        // "C:\Apps\x.exe" both give "C:\Apps\x.exe" -ToastActivated as the server command.
        if (string.IsNullOrWhiteSpace(exePath))
            throw new ArgumentException("The exe path is required.", nameof(exePath));
        // CreateSubKey opens the key writable, creating it if absent, so running Register again
        // overwrites each value in place. CustomActivator and the LocalServer32 key path both come
        // from Clsid, which is what ties a click to the command.
        using (var display = _userRoot.CreateSubKey(AumidKey, true)!)
        {
            display.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
            // The icon is registered only when its file is there; a stale value is cleared.
            if (File.Exists(IconFile))
                display.SetValue("IconUri", IconFile, RegistryValueKind.String);
            else
                display.DeleteValue("IconUri", throwOnMissingValue: false);
            display.SetValue("IconBackgroundColor", IconBackgroundColor, RegistryValueKind.String);
            display.SetValue("Has7.0.1Fix", 1, RegistryValueKind.DWord);
            // The COM class toast clicks are routed to.
            display.SetValue("CustomActivator", "{" + Clsid + "}", RegistryValueKind.String);
        }
        // The activation handler: the command COM runs for that class.
        using (var server = _userRoot.CreateSubKey(ClsidKey + @"\LocalServer32", true)!)
            server.SetValue(null, ServerCommand(exePath), RegistryValueKind.String);
    }

    // Each step is tried on its own: a failure is recorded and the rest still runs.
    public CleanupResult Remove()
    {
        // If DemoGuard throws, its exception reaches the caller and no step runs.
        Demo.DemoGuard.ThrowIfOn("remove the toast registration");
        var result = new CleanupResult();
        // The step name is the full HKCU path for display, while the deletion uses AumidKey under
        // the given root, which may be a test key.
        Try(result, @"HKCU\Software\Classes\AppUserModelId\FreeMyMemory.App",
            () =>
            {
                // Opening first lets an absent key return false, so it isn't listed as removed;
                // the reader is disposed before the tree is deleted.
                using (var key = _userRoot.OpenSubKey(AumidKey))
                {
                    if (key is null)
                        return false;
                }
                _userRoot.DeleteSubKeyTree(AumidKey, throwOnMissingSubKey: false);
                return true;
            });
        Try(result, @"HKCU\" + ClsidKey,
            () =>
            {
                using (var key = _userRoot.OpenSubKey(ClsidKey))
                {
                    if (key is null)
                        return false;
                    using (var server = key.OpenSubKey("LocalServer32"))
                    {
                        // The default value of LocalServer32 is read; a missing subkey or a
                        // non-string value leaves command null, which is refused like a foreign
                        // command.
                        var command = server?.GetValue(null) as string;
                        // Only a command that starts FreeMyMemory for a toast is ours to delete.
                        if (command is null ||
                            !command.TrimEnd().EndsWith(ActivatedSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Throwing sends this step to Failed with the message, and the key
                            // stays. The suffix match ignores case and trailing spaces; the exe
                            // path isn't compared here, since RemoveIfThisCopy does that through
                            // OwnerOf first.
                            throw new InvalidOperationException(
                                "It isn't FreeMyMemory's (its command is different), so it was left alone.");
                        }
                    }
                }
                _userRoot.DeleteSubKeyTree(ClsidKey, throwOnMissingSubKey: false);
                return true;
            });
        // Recursive, so the icon file and anything else inside the app's folder go with it.
        Try(result, AppFolder,
            () =>
            {
                if (!Directory.Exists(AppFolder))
                    return false;
                Directory.Delete(AppFolder, true);
                return true;
            });
        // The parent folders go only if empty, so another app's subfolder or file keeps its
        // parent.
        foreach (var dir in new[] { Path.Combine(PackageFolder, "Apps"), PackageFolder })
        {
            // Apps is tried before PackageFolder, so when this pass has just emptied Apps,
            // PackageFolder can go in the same pass.
            Try(result, dir,
                () =>
                {
                    if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any())
                        return false;
                    Directory.Delete(dir, false);
                    return true;
                });
        }
        return result;
    }

    // Who the registration belongs to: nobody, this copy, another copy's exe, or unreadable.
    public RegistrationOwner OwnerOf(string exePath)
    {
        try
        {
            // Both keys are opened up front; only when both are absent is the registration
            // Missing.
            using var aumid = _userRoot.OpenSubKey(AumidKey);
            using var clsid = _userRoot.OpenSubKey(ClsidKey);
            if (aumid is null && clsid is null)
                return RegistrationOwner.Missing;
            // An AUMID key with no CLSID key, or a CLSID key with no readable command, counts as
            // Unreadable rather than Missing.
            using var server = clsid?.OpenSubKey("LocalServer32");
            var command = server?.GetValue(null) as string;
            if (command is null || ExeOf(command) is not { } registered)
                return RegistrationOwner.Unreadable;
            // Whether the registered exe matches the caller's exe is decided only by
            // PathNormalizer.Same.
            return Paths.PathNormalizer.Same(registered, exePath) ? RegistrationOwner.ThisCopy : RegistrationOwner.AnotherCopy;
        }
        catch (Exception)
        {
            // Any exception while reading gives Unreadable as well.
            return RegistrationOwner.Unreadable;
        }
    }

    // The one place the "remove only this copy's registration" decision lives, so its callers
    // can't drift apart.
    public (RegistrationOwner Owner, CleanupResult Cleanup) RemoveIfThisCopy(string exePath)
    {
        // Any owner other than ThisCopy, Missing and Unreadable included, returns an empty result
        // and touches nothing.
        var owner = OwnerOf(exePath);
        return (owner, owner == RegistrationOwner.ThisCopy ? Remove() : new CleanupResult());
    }

    // The executable a registration's command starts: quoted at the front (how Register writes
    // it), or — for a command typed by hand — everything before the first space.
    static string? ExeOf(string command)
    {
        var text = command.Trim();
        if (text.StartsWith('"'))
        {
            // A command of "C:\My Apps\x.exe" -ToastActivated gives C:\My Apps\x.exe; an opening
            // quote with no closing one, or an empty pair, gives null.
            var end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : null;
        }
        // Unquoted, C:\x.exe -ToastActivated gives C:\x.exe and a command with no space is taken
        // whole; after the trim a blank command gives null.
        var space = text.IndexOf(' ');
        return space > 0 ? text[..space] : text.Length > 0 ? text : null;
    }

    static void Try(CleanupResult result, string what, Func<bool> remove)
    {
        try
        {
            // Removed only for what the step actually removed, so a second reset reports
            // nothing removed.
            if (remove())
                result.Removed.Add(what);
        }
        catch (Exception e)
        {
            // Only the exception's message is kept, paired with the step's name.
            result.Failed.Add((what, e.Message));
        }
    }

    // A stable CLSID for a name: its UTF-8 bytes when they fit in 16, else the first 16 bytes
    // of their SHA-1.
    internal static string ClsidFor(string name)
    {
        var bytes = Encoding.UTF8.GetBytes(name);
        var guid = new byte[16];
        // Only names shorter than 16 bytes are copied as they are, zero-padded to 16; the 16-byte
        // AUMID "FreeMyMemory.App" takes the SHA-1 branch, keeping the first 16 of the hash's 20
        // bytes.
        if (bytes.Length < 16)
            Array.Copy(bytes, guid, bytes.Length);
        else
            Array.Copy(System.Security.Cryptography.SHA1.HashData(bytes), guid, 16);
        var hex = Convert.ToHexString(guid);
        // The 32 hex digits are split 8-4-4-4-12 and parsed as text, which keeps them in byte
        // order, unlike new Guid(bytes); Guid's ToString then gives the lowercase hyphenated form
        // without braces.
        return new Guid($"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}").ToString();
    }
}

// What a Remove pass actually did: what it removed, and each step that failed with why.
public sealed class CleanupResult
{
    /// <summary>
    /// Step names in the order their steps succeeded; a step that found nothing to remove adds
    /// nothing.
    /// </summary>
    public List<string> Removed { get; } = new List<string>();
    public List<(string Path, string Message)> Failed { get; } = new List<(string, string)>();

    // One combined list of several passes.
    public void Add(CleanupResult other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Appends without merging, so a step removed in two passes is listed twice.
        Removed.AddRange(other.Removed);
        Failed.AddRange(other.Failed);
    }
}
