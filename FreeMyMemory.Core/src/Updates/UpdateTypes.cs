/*
 * The update check's shapes: a found release, how a check ended, the release reply as the
 * releases address sends it, and the build variants with their download files.
 */
using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Updates;

/// <summary>A newer release: its version, the file to download, and its notes.</summary>
public sealed record UpdateInfo(string Version, string DownloadUrl, string Notes);

/// <summary>How an update check ended.</summary>
public enum UpdateCheckOutcome
{
    Available,
    UpToDate,
    Failed,
}

/// <summary>An update check's outcome and, when Available, what was found.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, UpdateInfo? Found = null)
{
    /// <summary>No newer release.</summary>
    public static UpdateCheckResult UpToDate { get; } = new(UpdateCheckOutcome.UpToDate);

    /// <summary>The check could not tell.</summary>
    public static UpdateCheckResult Failed { get; } = new(UpdateCheckOutcome.Failed);
}

/// <summary>The fields of the latest-release reply the check reads.</summary>
internal sealed record GitHubRelease(
    [property: JsonPropertyName("tag_name")] string? TagName,
    [property: JsonPropertyName("html_url")] string? HtmlUrl,
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("draft")] bool Draft,
    [property: JsonPropertyName("prerelease")] bool Prerelease);

/// <summary>The build variants: Small needs the .NET runtime installed, Full carries it.</summary>
public enum AppVariant
{
    Small,
    Full,
}

/// <summary>The download file name of each variant, as a pattern filled with the version.</summary>
internal sealed record DownloadFiles(string Small, string Full);
