/*
 * The release naming rules: how a release tag carries its version, which tags belong to another
 * build variant, the download link of each variant's file, and the runtime the Small build needs.
 * The facts come from the embedded download-facts.json.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FreeMyMemory.Core.Updates;

/// <summary>Release tags, download links and the runtime's name.</summary>
public static class ReleaseTag
{
    private const string FactsResource = "FreeMyMemory.Core.Updates.download-facts.json";

    // "v" (optional), the version with an optional prerelease, and an optional "+variant" that marks another build.
    private static readonly Regex Tag = new(
        @"^[vV]?(?<version>[0-9]+(?:\.[0-9]+){1,3}(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?)(?:\+(?<variant>[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z",
        RegexOptions.CultureInvariant);

    private static readonly DownloadFacts Facts = LoadFacts();

    /// <summary>The runtime's name with a "{major}" placeholder for its major version.</summary>
    public static string RuntimeNameTemplate => Facts.RuntimeName;

    /// <summary>The runtime major version the Small build of this release needs.</summary>
    public static int RuntimeMajor => Facts.RuntimeMajor;

    /// <summary>The runtime's name for <paramref name="major"/>, e.g. ".NET 10 Desktop Runtime".</summary>
    public static string RuntimeName(int major) =>
        RuntimeNameTemplate.Replace("{major}", major.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// Reads a release tag such as "v2.9.13": false when it is no release tag; otherwise its
    /// version, and whether a "+variant" suffix marks it as another build variant's release.
    /// </summary>
    public static bool TryParse(string tag, out string version, out bool isOtherVariant)
    {
        Match match = Tag.Match(tag.Trim());
        version = match.Success ? match.Groups["version"].Value : "";
        isOtherVariant = match.Success && match.Groups["variant"].Success;
        return match.Success;
    }

    /// <summary>The https link of <paramref name="variant"/>'s download file for <paramref name="version"/>.</summary>
    public static string DownloadFileUrl(string version, AppVariant variant) =>
        Facts.Pattern
             .Replace("{file}", variant == AppVariant.Small ? Facts.Files.Small : Facts.Files.Full, StringComparison.Ordinal)
             .Replace("{version}", version, StringComparison.Ordinal);

    private static DownloadFacts LoadFacts()
    {
        using Stream stream = typeof(ReleaseTag).Assembly.GetManifestResourceStream(FactsResource)
                              ?? throw new InvalidOperationException(FactsResource + " is not embedded.");
        return JsonSerializer.Deserialize(stream, DownloadJsonContext.Default.DownloadFacts)
               ?? throw new InvalidDataException(FactsResource + " is empty.");
    }
}
