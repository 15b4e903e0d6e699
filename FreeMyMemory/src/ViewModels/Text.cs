using System.Globalization;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>Looks up and formats the interface's resource text.</summary>
internal static class Text
{
    /// <summary>Formats a resource pattern in the current culture.</summary>
    public static string F(string format, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, format, args);

    /// <summary>The resource text for a key, or null when there is none.</summary>
    public static string? Get(string key)
        => Strings.ResourceManager.GetString(key, Strings.Culture);

    /// <summary>The display name of a protection level.</summary>
    public static string Level(ProtectionLevel l)
        => Get("Level_" + l) ?? l.ToString();

    /// <summary>The hint shown under a protection level.</summary>
    public static string LevelHint(ProtectionLevel l)
        => Get($"Level_{l}_Hint") ?? "";

    /// <summary>The glyph for an icon key, falling back to the generic app icon.</summary>
    public static string Icon(string? key)
        => (key is null ? null : Get("Icon_" + key)) ?? Strings.Icon_app;
}
