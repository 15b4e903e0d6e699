/*
 * The update check against made-up release replies from a fake HTTP handler (no network), the
 * release tag rules, and the runtime-need text that reads the download facts.
 */
using System.Net;
using FreeMyMemory.Core.Updates;

namespace FreeMyMemory.Core.Tests;

public class UpdatesTests
{
    /// <summary>
    /// Answers every request with the given status and body and keeps the last URI asked.
    /// </summary>
    sealed class Replies(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// A $$ raw string keeps single braces literal, so only {{...}} interpolates the tag and the
    /// prerelease flag into the release JSON.
    /// </summary>
    static string Release(string tag, bool prerelease = false) =>
        $$"""{"tag_name":"{{tag}}","html_url":"https://example.invalid/r","body":"notes","draft":false,"prerelease":{{(prerelease ? "true" : "false")}}}""";

    [Fact]
    public async Task A_newer_release_is_offered_with_its_variant_download()
    {
        var replies = new Replies(HttpStatusCode.OK, Release("v2.1.0"));
        using var http = new HttpClient(replies);
        // Current version 2.0.9 against tag v2.1.0 gives Available, and the repo slug becomes part
        // of the latest-release URL.
        var result = await new UpdateChecker(http, AppVariant.Full).CheckResultAsync("2.0.9", "owner/repo", default);
        Assert.Equal("https://api.github.com/repos/owner/repo/releases/latest", replies.Asked?.ToString());
        Assert.Equal(UpdateCheckOutcome.Available, result.Outcome);
        // The offer carries the version without its 'v', the download URL for the Full variant,
        // and the release body as notes.
        Assert.Equal(new UpdateInfo("2.1.0", ReleaseTag.DownloadFileUrl("2.1.0", AppVariant.Full), "notes"), result.Found);
        Assert.StartsWith("https://", result.Found!.DownloadUrl);
        Assert.Contains("2.1.0", result.Found.DownloadUrl);
        Assert.NotEqual(result.Found.DownloadUrl, ReleaseTag.DownloadFileUrl("2.1.0", AppVariant.Small));
    }

    /// <summary>
    /// In every row nothing is offered: Found stays null whatever the outcome.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "v2.0.9", false, UpdateCheckOutcome.UpToDate)]        // same version
    [InlineData(HttpStatusCode.OK, "v2.1.0-en.1", true, UpdateCheckOutcome.UpToDate)]    // prerelease
    [InlineData(HttpStatusCode.OK, "v2.1.0+arm64", false, UpdateCheckOutcome.UpToDate)]  // another variant
    [InlineData(HttpStatusCode.OK, "nightly", false, UpdateCheckOutcome.Failed)]         // no release tag
    [InlineData(HttpStatusCode.InternalServerError, "v2.1.0", false, UpdateCheckOutcome.Failed)]
    public async Task Other_replies_offer_nothing(HttpStatusCode status, string tag, bool prerelease, UpdateCheckOutcome expected)
    {
        using var http = new HttpClient(new Replies(status, Release(tag, prerelease)));
        var result = await new UpdateChecker(http, AppVariant.Small).CheckResultAsync("2.0.9", "owner/repo", default);
        Assert.Equal(expected, result.Outcome);
        Assert.Null(result.Found);
    }

    /// <summary>
    /// Surrounding spaces are trimmed and a leading v or V is dropped. A -suffix stays in the
    /// version, while a +suffix is removed and marks another variant. A two-part version or another
    /// prefix fails with an empty version.
    /// </summary>
    [Theory]
    [InlineData("v2.9.13", true, "2.9.13", false)]
    [InlineData(" 2.9.13-en.1 ", true, "2.9.13-en.1", false)]
    [InlineData("V3.0.0+small", true, "3.0.0", true)]
    [InlineData("v2", false, "", false)]
    [InlineData("release-2.9.13", false, "", false)]
    public void TryParse_reads_release_tags(string tag, bool ok, string version, bool otherVariant)
    {
        Assert.Equal(ok, ReleaseTag.TryParse(tag, out string v, out bool other));
        Assert.Equal((version, otherVariant), (v, other));
    }

    [Fact]
    public void The_runtime_need_is_read_back_from_notes_and_missing_notes_need_nothing()
    {
        // RuntimeName fills the {major} placeholder of this template.
        Assert.Contains("{major}", ReleaseTag.RuntimeNameTemplate);
        // Notes naming a runtime one major version higher, which NewerMajor must read back as that
        // number.
        string notes = "This version needs the " + ReleaseTag.RuntimeName(ReleaseTag.RuntimeMajor + 1) + ".";
        Assert.Equal(ReleaseTag.RuntimeMajor + 1, RuntimeNeed.NewerMajor(notes, ReleaseTag.RuntimeMajor));
        // Null notes need no runtime, so NeedsRuntime returns null.
        Assert.Null(UpdateText.NeedsRuntime(AppVariant.Small, null, ReleaseTag.RuntimeMajor, key => "{0}"));
    }
}
