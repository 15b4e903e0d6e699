/*
 * Holds one confirmation question as data: its kind, the service name, the consequence and the
 * dependent names. `Key` maps the kind to a translation key. `Compose` fills that translation into
 * the final text with the current culture, so a caller can build and check a question without
 * showing it.
 */
namespace FreeMyMemory.Core.Pages;

/// <summary>
/// What the app asks the user before a service is disabled or stopped.
/// </summary>
/// <remarks>
/// <para>
/// A record, not two UI-collected strings, so it can be tested without a window:
/// the view model takes an awaitable function that receives one of these and returns
/// whether to go ahead. Nothing in this namespace shows anything.
/// </para>
/// <para>
/// The facts carry the decision: the catalog's consequence text names what is lost, and the
/// dependent names are listed when they would be stopped too. Lead with what is true.
/// </para>
/// </remarks>
public sealed record ServiceConfirm(
    ServiceConfirmKind Kind,
    string Name,
    /// <summary>Consequence-If-Off from the catalog, or null when the service is not in it.</summary>
    string? Consequence,
    /// <summary>Display names of services that would be stopped as well, in scan order.</summary>
    IReadOnlyList<string> Dependents)
{
    /// <summary>
    /// Used in place of the consequence when it is null or empty, so a stop or keep-off question
    /// always names some consequence.
    /// </summary>
    public const string ConsequenceUnknownKey = "Consequence_Unknown";

    /// <summary>
    /// Template for one dependent line, filled with one display name as `{0}`.
    /// </summary>
    public const string DependentItemKey = "Confirm_DependentItem";

    /// <summary>Translation key for this confirmation.</summary>
    public string Key => Kind switch
    {
        ServiceConfirmKind.Stop => "Confirm_Stop",
        ServiceConfirmKind.KeepOff => "Confirm_KeepOff",
        ServiceConfirmKind.KeepOffWindowsUpdate => "Confirm_KeepOff_WindowsUpdate",
        ServiceConfirmKind.Dependents => "Confirm_Dependents",
        ServiceConfirmKind.NoRestorePointOff => "Confirm_NoRestorePoint_Off",
        _ => "Confirm_NoRestorePoint_Failed"
    };

    /// <summary>
    /// Builds the text the user sees from the translations: stop and keep-off name the consequence,
    /// the dependents question lists the services that would stop as well.
    /// </summary>
    public string Compose(Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        // Stop and keep-off templates get the name as `{0}` and the consequence as `{1}`. The
        // dependents template gets the name and the filled item lines joined by newlines; an empty
        // list gives an empty `{1}`. Restore-point kinds return their template unfilled.
        return Kind switch
        {
            ServiceConfirmKind.Stop or ServiceConfirmKind.KeepOff or ServiceConfirmKind.KeepOffWindowsUpdate
                => string.Format(
                  culture,
                  text(Key),
                  Name,
                  Consequence is { Length: > 0 } consequence ? consequence : text(ConsequenceUnknownKey)),
            ServiceConfirmKind.Dependents
                => string.Format(
                  culture,
                  text(Key),
                  Name,
                  string.Join(
                    Environment.NewLine,
                    Dependents.Select(d => string.Format(culture, text(DependentItemKey), d)))),
            _ => text(Key)
        };
    }
}
