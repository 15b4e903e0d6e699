/*
 * The Free it now dialog's resource keys: the confirm button's wording for one or several apps,
 * and each item's result line by its state.
 */
namespace FreeMyMemory.Core.Advisor;

/// <summary>Resource keys of the Free it now dialog.</summary>
public static class FreeItNowText
{
    /// <summary>The confirm button's key; its text takes the count as {0}.</summary>
    public static string ConfirmKey(int count) => count == 1 ? "FreeItNow_Confirm_One" : "FreeItNow_Confirm_Many";

    /// <summary>
    /// An item's result key, or null while it has no result. A refusal for want of rights reads
    /// as needing administrator rights, or, when already elevated, as refused by Windows.
    /// </summary>
    public static string? ResultKey(FreeItemState state, bool isAdmin) => state switch
    {
        FreeItemState.Ended or FreeItemState.Restarted or FreeItemState.Freed => "FreeItNow_Done",
        FreeItemState.InUse => "FreeItNow_InUse",
        FreeItemState.StillOpen => "FreeItNow_SaveFirst",
        FreeItemState.NeedsElevation => isAdmin ? "Status_Refused" : "Status_NeedsAdmin",
        FreeItemState.NotAllowed => "Status_NotAllowed",
        FreeItemState.Failed => "FreeItNow_NeedsCheck",
        _ => null,
    };
}
