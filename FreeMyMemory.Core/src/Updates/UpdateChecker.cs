/*
 * Asks the GitHub releases API for a repository's latest release and turns the reply into one of
 * three outcomes: Available with version, download link and notes, UpToDate, or Failed.
 * CheckResultAsync does the request, the validation and the version comparison, while CheckAsync
 * keeps only the found update. Every failure after the demo check becomes Failed, so callers can
 * tell an unknown state from a real no-update answer.
 */
using System.Net.Http;
using System.Text.Json;
using FreeMyMemory.Core.Demo;

namespace FreeMyMemory.Core.Updates;

public sealed class UpdateChecker
{
    /// <summary>
    /// Applied through a linked token, so the request stops after ten seconds or when the caller
    /// cancels, whichever comes first, and both end as Failed through the catch.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly HttpClient _http;
    private readonly AppVariant _variant;

    public UpdateChecker(HttpClient http, AppVariant variant)
    {
        _http = http;
        _variant = variant;
    }

    // Back-compat adapter: callers that only care about "is there an update?"
    // keep working (Found is null for UpToDate and for Failed alike).
    public async Task<UpdateInfo?> CheckAsync(
        string currentVersion, string repo, CancellationToken ct)
        => (await CheckResultAsync(currentVersion, repo, ct).ConfigureAwait(false)).Found;

    public async Task<UpdateCheckResult> CheckResultAsync(
        string currentVersion, string repo, CancellationToken ct)
    {
        // Sits outside the try, so anything it throws reaches the caller instead of becoming
        // Failed.
        DemoGuard.ThrowIfOn("check for updates");
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);

            using var req = new HttpRequestMessage(
                HttpMethod.Get, $"https://api.github.com/repos/{repo}/releases/latest");
            req.Headers.UserAgent.Add(
                new System.Net.Http.Headers.ProductInfoHeaderValue(
                        "FreeMyMemory", SafeToken(currentVersion)));
            req.Headers.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                    "application/vnd.github+json"));

            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return UpdateCheckResult.Failed;

            string json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            var rel = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.GitHubRelease);
            if (rel is null || string.IsNullOrWhiteSpace(rel.TagName) || string.IsNullOrWhiteSpace(rel.HtmlUrl))
                return UpdateCheckResult.Failed;
            // Drafts and prereleases count as no update rather than Failed, because the reply
            // itself was valid.
            if (rel.Draft || rel.Prerelease)
                return UpdateCheckResult.UpToDate;

            if (!Uri.TryCreate(rel.HtmlUrl, UriKind.Absolute, out var htmlUri) ||
                htmlUri.Scheme != Uri.UriSchemeHttps)
                return UpdateCheckResult.Failed;

            // A tag that parses but marks another build variant is treated as UpToDate, and only
            // an unparsable tag is Failed.
            if (!ReleaseTag.TryParse(rel.TagName, out string ver, out bool isOtherVariant))
                return UpdateCheckResult.Failed;
            if (isOtherVariant)
                return UpdateCheckResult.UpToDate;
            // Equal versions stay quiet: current 2.9.13 against tag 2.9.13 gives 0 and UpToDate.
            if (VersionComparer.Compare(ver, currentVersion) <= 0)
                return UpdateCheckResult.UpToDate;

            return new UpdateCheckResult(UpdateCheckOutcome.Available,
                new UpdateInfo(
                    Version: ver,
                    DownloadUrl: ReleaseTag.DownloadFileUrl(ver, _variant),
                    Notes: rel.Body ?? ""));
        }
        catch (Exception)
        {
            // any failure (network, timeout, bad JSON) means "unknown", never "no update"
            return UpdateCheckResult.Failed;
        }
    }

    /// <summary>
    /// Keeps the User-Agent product version a single header token: '2.9.13' passes trimmed, while
    /// an empty value or one with a space, parenthesis or slash becomes '0.0.0'.
    /// </summary>
    private static string SafeToken(string v)
        => !string.IsNullOrWhiteSpace(v) &&
           !v.Any(c => char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '/')
               ? v.Trim()
               : "0.0.0";
}
