/*
 * Reads and writes the one settings file. A settings file beside the program makes that copy
 * portable and is used; otherwise the file lives in the user's roaming app data. A missing or
 * unreadable file loads as the defaults, every load comes back clamped, and a failed save throws
 * so the caller can show why.
 */
using System.Text.Json;

namespace FreeMyMemory.Core.Settings;

/// <summary>The per-user settings file, beside the exe or under app data.</summary>
public sealed class SettingsStore
{
    /// <summary>The settings file's name in either place.</summary>
    public const string FileName = "FreeMyMemory.settings.json";

    private readonly string _exeDirectory;
    private readonly string _appDataFolder;

    /// <summary>Looks beside the exe in <paramref name="exeDirectory"/>, else under <paramref name="appDataFolder"/>.</summary>
    public SettingsStore(string exeDirectory, string appDataFolder)
    {
        _exeDirectory = exeDirectory;
        _appDataFolder = appDataFolder;
    }

    /// <summary>The file in use: the one beside the exe when it exists, else the app data one.</summary>
    public string ResolvePath()
    {
        var portable = Path.Combine(_exeDirectory, FileName);
        return File.Exists(portable) ? portable : Path.Combine(_appDataFolder, "FreeMyMemory", FileName);
    }

    /// <summary>The stored settings, clamped; the defaults when the file is missing or unreadable.</summary>
    public AppSettings Load()
    {
        try
        {
            var path = ResolvePath();
            if (File.Exists(path)
                && JsonSerializer.Deserialize(File.ReadAllText(path), SettingsJsonContext.Default.AppSettings) is { } loaded)
                return loaded.Clamped();
        }
        catch (Exception)
        {
            // A bad file falls through to the defaults; the next save replaces it.
        }
        return new AppSettings().Clamped();
    }

    /// <summary>Writes the settings; throws when the file can't be written.</summary>
    public void Save(AppSettings settings)
    {
        var path = ResolvePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, SettingsJsonContext.Default.AppSettings));
    }
}
