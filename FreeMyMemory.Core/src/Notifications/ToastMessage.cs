/*
 * Turns raised alerts and update offers into ready-to-show toasts, encodes what a click on one
 * opens, and decides whether toasts may show and what the registration needs first. AlertToasts
 * picks title and body keys from the alert's Kind and flags, looks each up through the caller's
 * text function and formats it with the alert's args; any missing or unformattable piece yields
 * null instead of a toast. ToastActions maps each ToastAction to the fixed launch argument a toast
 * carries, back again, and to the page and section it opens. ToastPolicy answers from the alert
 * switch in the settings, plus whether a registration already exists.
 */
using System.Globalization;

namespace FreeMyMemory.Core.Notifications;

// A notification toast: what to say and what clicking it does.
//
// The strings are already in the user's language — the toast API takes strings, not resource
// keys, and a value on the record rather than a key means the builders and their tests run
// the same check the user gets.
public sealed record ToastMessage(string Title, string Body, string Attribution, ToastAction Action);

// The resource keys each alert's toast is built from, and the builders that turn an alert
// into a toast. Each alert carries the args that fill the strings' placeholders.
//
// A key whose text is missing, or whose text won't format with the args, builds no toast
// rather than one that shows a raw key or "{0}".
public static class AlertToasts
{
    /// <summary>
    /// Looked up on every toast but never formatted, so it may not contain placeholders that need
    /// args.
    /// </summary>
    public const string AttributionKey = "Toast_Attribution";
    public const string AppTitleKey = "Toast_App_Title";
    public const string AppGrowingTitleKey = "Toast_App_Growing_Title";
    public const string AppBodyKey = "Toast_App_Body";
    public const string MemoryTitleKey = "Toast_Memory_Title";
    public const string MemoryBodyKey = "Toast_Memory_Body";
    // A memory alert's headline when it names a program group.
    public const string MemoryAppTitleKey = "Toast_MemoryApp_Title";
    // The body of a named-program toast when the alert carries a tip.
    public const string TipKey = "Toast_Tip";
    public const string CpuTitleKey = "Toast_Cpu_Title";
    public const string CpuBodyKey = "Toast_Cpu_Body";
    public const string UpdateTitleKey = "Toast_Update_Title";
    public const string UpdateBodyKey = "Toast_Update_Body";
    // The hidden-copies alert, which speaks three ways by count: one app with extra copies,
    // several apps, or apps with several copies each.
    public const string HiddenCopiesTitleKey = "Toast_HiddenCopies_Title";
    public const string HiddenCopiesBodyKey = "Toast_HiddenCopies_Body";
    public const string HiddenCopyTitleKey = "Toast_HiddenCopy_Title";
    public const string HiddenCopyBodyKey = "Toast_HiddenCopy_Body";
    public const string HiddenBrowsersTitleKey = "Toast_HiddenBrowsers_Title";
    public const string UsualTitleKey = "Toast_Usual_Title";
    public const string UsualGrowingTitleKey = "Toast_Usual_Growing_Title";

    // The toast for a caution the Advisor has raised, or null when the text is missing or the
    // alert's kind has no toast.
    public static ToastMessage? ForAlert(Advisor.Alert alert, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(alert);
        ArgumentNullException.ThrowIfNull(text);
        // A null Args becomes an empty array, so any template with a placeholder then fails to
        // format and the alert builds no toast.
        var args = alert.Args?.ToArray() ?? [];
        // Named programs can make a memory alert one program's.
        var namesGroup = alert.GroupKey is not null;
        // Arms are tried in order, so the guarded "memory" arm must stay above the plain one; the
        // plain memory toast opens the window rather than Home. The string match is
        // case-sensitive, so an unknown Kind, or a known one in other case, returns null.
        return alert.Kind switch
        {
            // "An app is using more and more memory" — the title names the program.
            "app" => BuildNamed(text, alert.StillGrowing ? AppGrowingTitleKey : AppTitleKey, alert.Tip, args),
            // Memory use compared with usual — still growing or not.
            "usual" => BuildNamed(text,
                alert.StillGrowing ? UsualGrowingTitleKey : UsualTitleKey, alert.Tip, args),
            "memory" when namesGroup => BuildNamed(text, MemoryAppTitleKey, alert.Tip, args),
            "memory" => Build(text, MemoryTitleKey, MemoryBodyKey, ToastAction.Window, args),
            "cpu" => Build(text, CpuTitleKey, CpuBodyKey, ToastAction.Window, args),
            "hiddencopies" => ForHiddenCopies(text, args),
            _ => null
        };
    }

    // A named-program toast opens Home; when the alert has a tip, the tip's sentence is the
    // body.
    static ToastMessage? BuildNamed(Func<string, string> text,
        string titleKey, string? tip, string[] args)
    {
        // The named toast is first built with AppBodyKey as its body, so without a usable tip it
        // reads like any app toast; the tip can only replace that body.
        var toast = Build(text, titleKey, AppBodyKey, ToastAction.Home, args);
        if (toast is null || string.IsNullOrWhiteSpace(tip))
            return toast;
        // The trimmed tip is the only arg here: a template "Try: {0}" with tip " close tabs "
        // gives "Try: close tabs"; if the template is missing or fails to format, the AppBodyKey
        // body stays.
        var how = Format(text(TipKey), [tip.Trim()]);
        return how is null ? toast : toast with { Body = how };
    }

    // The args carry the number of hidden pages (third, read into apps) and of browsers (fourth,
    // read into each): several browsers, one page, or several pages in one browser.
    static ToastMessage? ForHiddenCopies(Func<string, string> text, string[] args)
    {
        // Fewer than four args can't say how many pages and browsers there are, so there is no toast.
        if (args.Length < 4)
            return null;
        // A count that isn't an integer in invariant form is left at 0.
        int.TryParse(args[2], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var apps);
        int.TryParse(args[3], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var each);
        // The browser count is tested first: pages 3, browsers 2 gives the browsers title; pages
        // 1, browsers 1 gives the single-page pair; pages 3, browsers 1, or counts read as 0, give
        // the several-pages pair. Every branch passes all the args, so each template uses
        // whichever placeholders it needs.
        return each > 1
            ? Build(text, HiddenBrowsersTitleKey, HiddenCopiesBodyKey, ToastAction.Home, args)
            : apps == 1
                ? Build(text, HiddenCopyTitleKey, HiddenCopyBodyKey, ToastAction.Home, args)
                : Build(text, HiddenCopiesTitleKey, HiddenCopiesBodyKey, ToastAction.Home, args);
    }

    /// <summary>
    /// The offered version fills {0} and the current one {1}, and a click opens the About section
    /// of Settings; a blank value for either means no toast.
    /// </summary>
    public static ToastMessage? ForUpdate(string version, string current, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(current))
            return null;
        return Build(text, UpdateTitleKey, UpdateBodyKey, ToastAction.About, [version, current]);
    }

    /// <summary>
    /// Title and body are formatted with the same args, so either template may use any of them;
    /// only an empty attribution blocks the toast.
    /// </summary>
    static ToastMessage? Build(Func<string, string> text,
        string titleKey, string bodyKey, ToastAction action, string[] args)
    {
        var title = Format(text(titleKey), args);
        var body = Format(text(bodyKey), args);
        var attribution = text(AttributionKey);
        return title is null || body is null || string.IsNullOrEmpty(attribution)
            ? null
            : new ToastMessage(title, body, attribution, action);
    }

    // The key's own word for the builder: a template that fails to format reads as no text.
    static string? Format(string format, string[] args)
    {
        // An empty lookup counts as missing text.
        if (string.IsNullOrEmpty(format))
            return null;
        try
        {
            // Each arg fills its own index: with args ["Edge", "2"], "{0} uses {1} GB" becomes
            // "Edge uses 2 GB". A placeholder past the last arg, or a stray brace, throws
            // FormatException and reads as no text; unused args are ignored.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

// The launch argument each toast action carries, and where it leads.
//
// Values rather than the action names on the wire, so renaming the enum can't change what an
// already-shown toast asks for; an argument longer than MaxArgumentLength is never one of ours.
public static class ToastActions
{
    public const string Key = "action";

    // A short word each. Never rename one: it's the argument of a toast already shown.
    static readonly IReadOnlyDictionary<ToastAction, string> Values =
        new Dictionary<ToastAction, string>
        {
            [ToastAction.Window] = "window",
            [ToastAction.Home] = "home",
            [ToastAction.About] = "about"
        };

    public const int MaxArgumentLength = 32;

    /// <summary>
    /// Every value in the table has a word; any other value, such as a cast number, throws with Key
    /// as the parameter name.
    /// </summary>
    public static string ValueOf(ToastAction action) =>
        Values.TryGetValue(action, out var value)
            ? value
            : throw new ArgumentOutOfRangeException(Key);

    /// <summary>
    /// ToastAction.Home gives "action=home", the exact string Parse matches on the way back.
    /// </summary>
    public static string Argument(ToastAction action) => Key + '=' + ValueOf(action);

    public static ToastAction? Parse(string? argument)
    {
        // The length check turns away long input before any comparison; the longest of ours,
        // "action=window", is 13 characters.
        if (string.IsNullOrEmpty(argument) || argument.Length > MaxArgumentLength)
            return null;
        // Each candidate is compared with the whole argument, ordinally, so "Action=home",
        // "action=home&x" or a bare "home" all give null.
        foreach (var (action, value) in Values)
            if (string.Equals(argument, Argument(action), StringComparison.Ordinal))
                return action;
        return null;
    }

    // Page, section. Home has no section; About is a section of Settings; Window opens the
    // window as it is.
    public static (string? Page, string? Section) Target(ToastAction action) => action switch
    {
        ToastAction.Home => ("home", null),
        ToastAction.About => ("settings", "about"),
        _ => (null, null)
    };
}

// The toast side of the notifications switch. The rule lives here rather than at any of its
// callers, so they can't disagree.
public static class ToastPolicy
{
    // The early-out for callers with nothing to do afterwards.
    public static bool MayNotify(Settings.AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Both BeforeShow and ForSettings route through this one check, so the answer is whatever
        // AlertRules.AreOn gives for these settings.
        return Advisor.AlertRules.AreOn(settings);
    }

    // Before a toast shows: null when the switch is off, else the step that makes sure the
    // registration exists.
    public static RegistrationStep? BeforeShow(Settings.AppSettings settings, bool registered) =>
        MayNotify(settings) ? registered ? RegistrationStep.None : RegistrationStep.Repair : null;

    // For Settings: with notifications off, a registration left behind is removed.
    public static RegistrationStep ForSettings(Settings.AppSettings settings, bool registered) =>
        MayNotify(settings) || !registered ? RegistrationStep.None : RegistrationStep.Remove;

    // Whether the toast activator may be loaded at all: never in an elevated copy, so a toast
    // click doesn't run elevated.
    public static bool MayLoadActivator(bool isElevated) => !isElevated;
}
