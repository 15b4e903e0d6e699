/*
 * The Suggest link of a row the catalog does not know: which executable to suggest, and a new
 * issue on the project's repository, prefilled with the name, the kind of item and what the
 * file's version block says about it.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Pages;

/// <summary>Builds the link that suggests an unknown item for the catalog.</summary>
public static class SuggestLink
{
    /// <summary>Where suggestions go: a new issue on the project's repository.</summary>
    public const string NewIssueUrl = "https://github.com/milevel/FreeMyMemory-Releases/issues/new";

    /// <summary>The executable to suggest, or null when the name is not one (Suggest stays hidden).</summary>
    public static string? ExeName(string? searchName)
    {
        if (string.IsNullOrWhiteSpace(searchName)) return null;
        var name = Path.GetFileName(searchName.Trim());
        // ".exe" alone names nothing.
        return name.Length > 4 && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : null;
    }

    /// <summary>
    /// The prefilled new-issue address: the title names the executable, the body lists it with
    /// its kind, product and publisher (unknown ones worded as such). Null when there is no
    /// executable to suggest.
    /// </summary>
    public static string? Build(string exe, string? product, string? publisher, ItemKind kind, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (ExeName(exe) is not { } name) return null;
        var unknown = text("Suggest_Body_Unknown");
        var kindKey = kind switch
        {
            ItemKind.Service => "Suggest_Kind_Service",
            ItemKind.Startup => "Suggest_Kind_Startup",
            _ => "Suggest_Kind_Process",
        };
        var title = text("Suggest_Title") + ": " + name;
        var body = string.Join("\n", name, text(kindKey),
            string.IsNullOrWhiteSpace(product) ? unknown : product.Trim(),
            string.IsNullOrWhiteSpace(publisher) ? unknown : publisher.Trim());
        return NewIssueUrl + "?title=" + Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(body);
    }
}
