/*
 * Builds the window title, sidebar, about and update-banner strings from looked-up format strings,
 * sending every format through F so that a missing or malformed translation falls back to a plain
 * string instead of throwing. Each public method picks its own fallback, usually the bare version
 * or the previous layer of text.
 */
using System.Globalization;

namespace FreeMyMemory.Core.Updates;

public static class UpdateText
{
    // Localized format strings may be malformed (e.g. "{0{1}") or expect a
    // different argument count, which throws. Never let text composition throw;
    // fall back to the caller's own safe string.
    private static string? F(string format, params object[] args)
    {
        if (string.IsNullOrEmpty(format))
            return null;
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return null; }
    }

    public static string WindowTitle(string current, bool admin, string? available,
        Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string appTitle = text("App_Title") ?? "FreeMyMemory";
        // The title is built in layers (version, then update marker, then admin marker), and each
        // failed layer keeps the text from the one before it.
        string baseTitle = F(text("App_Title_Version"), appTitle, current) ?? appTitle;
        string withUpdate = string.IsNullOrWhiteSpace(available)
            ? baseTitle
            : (F(text("App_Title_Update"), baseTitle) ?? baseTitle);
        return admin ? (F(text("App_Title_Admin"), withUpdate) ?? withUpdate) : withUpdate;
    }

    /// <summary>
    /// Unlike the other methods, this falls back to an empty string, not a version.
    /// </summary>
    public static string Available(string current, string available, Func<string, string> text)
        => F(text("Update_BothVersions"), available, current) ?? "";

    public static string SidebarVersion(string current, Func<string, string> text)
        => F(text("Sidebar_Version"), current) ?? current;

    public static string AboutVersion(AppVariant variant, string version, Func<string, string> text)
        => (variant == AppVariant.Small
            ? F(text("About_Version_Small"), version,
                ReleaseTag.RuntimeName(ReleaseTag.RuntimeMajor))
            : F(text("About_Version"), version))
           ?? version;

    /// <summary>
    /// Returns null unless the variant is Small and RuntimeNeed.NewerMajor yields a major, and also
    /// when the format fails.
    /// </summary>
    public static string? NeedsRuntime(AppVariant variant, string? notes, int runningMajor,
        Func<string, string> text)
        => variant == AppVariant.Small && RuntimeNeed.NewerMajor(notes ?? "", runningMajor) is { } need
            ? F(text("Banner_Update_NeedsRuntime"), ReleaseTag.RuntimeName(need))
            : null;

    public static string SidebarUpdate(string available, Func<string, string> text)
        => F(text("Sidebar_UpdateTo"), available) ?? available;
}
