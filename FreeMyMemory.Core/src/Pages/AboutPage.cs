/*
 * The About tab's update line when a check found nothing to download: up to date, or the check
 * failed.
 */
using FreeMyMemory.Core.Updates;

namespace FreeMyMemory.Core.Pages;

/// <summary>Resource keys of the About tab.</summary>
public static class AboutPage
{
    /// <summary>
    /// The status key for a check that found no update: up to date, or failed. An Available
    /// outcome without a release to show reads as failed.
    /// </summary>
    public static string UpdateStatusKey(UpdateCheckOutcome outcome) =>
        outcome == UpdateCheckOutcome.UpToDate ? "About_Update_None" : "About_Update_Failed";
}
