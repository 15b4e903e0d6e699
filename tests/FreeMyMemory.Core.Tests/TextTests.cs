/*
 * The program's resource texts as the core's text builders use them: each formatted value takes
 * the arguments its builder passes, so toasts, Home hints and row status lines come out as text.
 * Also the privacy text as the Privacy tab parses it.
 */
using System.Resources;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Settings;

namespace FreeMyMemory.Core.Tests;

public sealed class TextTests
{
    /// <summary>
    /// Reads the resource table compiled into this test assembly under that base name.
    /// </summary>
    private static readonly ResourceManager Strings = new("FreeMyMemory.Resources.Strings", typeof(TextTests).Assembly);

    /// <summary>
    /// A missing key gives null, which Readable or string.Format then rejects.
    /// </summary>
    private static string Text(string key) => Strings.GetString(key)!;

    /// <summary>
    /// Text counts as readable when it is not blank and keeps no '{', so every placeholder was
    /// filled.
    /// </summary>
    private static void Readable(string? s)
    {
        Assert.False(string.IsNullOrWhiteSpace(s));
        Assert.DoesNotContain("{", s);
    }

    /// <summary>
    /// The hidden-copy rows vary the copy count between 1 and 3, the second count between 1 and 2,
    /// and use an empty app name, in case each picks a different text.
    /// </summary>
    [Theory]
    [InlineData("memory", null, new[] { "91%" })]
    [InlineData("memory", "msedge.exe#36", new[] { "91%", "Edge", "2.4 GB" })]
    [InlineData("cpu", null, new[] { "95%", "60" })]
    [InlineData("app", "msedge.exe#36", new[] { "Edge", "2.4 GB" })]
    [InlineData("usual", "msedge.exe#36", new[] { "Edge", "2.4 GB", "3", "800 MB" })]
    [InlineData("hiddencopies", null, new[] { "Edge", "900 MB", "1", "1" })]
    [InlineData("hiddencopies", null, new[] { "Edge", "900 MB", "3", "1" })]
    [InlineData("hiddencopies", null, new[] { "", "900 MB", "3", "2" })]
    public void Every_alert_toast_is_built_with_real_text(string kind, string? groupKey, string[] args)
    {
        // Each alert is built with and without StillGrowing, since either may select different
        // text.
        foreach (var growing in new[] { false, true })
        {
            var toast = AlertToasts.ForAlert(new Alert(kind, "", groupKey, args, StillGrowing: growing), Text);

            Assert.NotNull(toast);
            Readable(toast.Title);
            Readable(toast.Body);
        }
        // The update toast gets the new version and then the current one.
        Readable(AlertToasts.ForUpdate("2.10.0", "2.9.13", Text)?.Body);
    }

    [Fact]
    public void Home_hints_take_the_percent_and_the_app_name()
    {
        // Each hint is formatted with a percent and an app name; string.Format ignores arguments a
        // hint doesn't use.
        foreach (var key in new[] { HomeText.HintBiggest, HomeText.HintAllClear, HomeText.HintNothingSafe, HomeText.HintCalm, HomeText.HintChecking })
            Readable(string.Format(Text(key), 72, "Edge"));
        Readable(Text(HomeText.StatusKey(PcStatus.Struggling)));
    }

    [Fact]
    public void Every_row_status_line_has_its_text()
    {
        // Every outcome and verb pair is checked; pairs without a key have no text to check, and
        // the rest are formatted with the detail or an empty string.
        foreach (var outcome in Enum.GetValues<ActionOutcome>())
            foreach (var verb in Enum.GetValues<RowVerb>())
            {
                var feedback = RowFeedback.Describe(verb, ItemKind.AppGroup, new ActionResult(outcome, "Access is denied"));
                if (feedback.Key is { } key) Readable(string.Format(Text(key), feedback.Detail ?? ""));
            }
    }

    [Fact]
    public void The_privacy_text_parses_into_plain_blocks_that_name_the_files_kept()
    {
        // The privacy document is embedded in this assembly as a manifest resource.
        using var stream = typeof(TextTests).Assembly.GetManifestResourceStream("FreeMyMemory.PRIVACY.md")!;
        var blocks = SimpleMarkdown.Parse(new StreamReader(stream).ReadToEnd());

        Assert.Equal(DocBlockKind.Heading1, blocks[0].Kind);
        Assert.Contains(blocks, b => b.Kind == DocBlockKind.Bullet);
        // No bold or code marks may survive into the plain text.
        Assert.DoesNotContain(blocks, b => b.PlainText.Contains("**") || b.PlainText.Contains('`'));
        var text = string.Concat(blocks.Select(b => b.PlainText));
        // The names of the settings, baseline, machine undo store and log files must all appear in
        // the text.
        foreach (var file in new[] { SettingsStore.FileName, "FreeMyMemory.baseline.json", Path.GetFileName(TurnedOffStore.DefaultMachineFile), "FreeMyMemory.log" })
            Assert.Contains(file, text);
    }
}
