/*
 * Turns guide markdown into a flat list of DocBlocks, each holding inline spans. Parse walks the
 * text line by line. Paragraph and bullet lines collect in a pending buffer, which Flush turns
 * into a block when a blank line, a heading or a new bullet ends it. Headings become blocks at
 * once. Each block's text goes through Inline, which splits it into plain, bold and code spans.
 */
namespace FreeMyMemory.Core.Pages;

using System.Text;

/// <summary>
/// One run of text within a block, with at most bold and `code` on it.
/// </summary>
public sealed record DocSpan(string Text, bool Bold = false, bool Code = false);

public enum DocBlockKind { Heading1, Heading2, Heading3, Paragraph, Bullet }

/// <summary>
/// One block of a guide page: a heading, a paragraph, or a bullet.
/// </summary>
public sealed record DocBlock(DocBlockKind Kind, IReadOnlyList<DocSpan> Spans)
{
    /// <summary>The block's words without any markup.</summary>
    public string PlainText => string.Concat(Spans.Select(s => s.Text));
}

/// <summary>
/// The guides' markdown, reduced to what the guides use: headings, paragraphs, bullets, and
/// inline bold and `code`. Tables, images, HTML and fenced blocks are not handled.
/// </summary>
public static class SimpleMarkdown
{
    public static IReadOnlyList<DocBlock> Parse(string? markdown)
    {
        var blocks = new List<DocBlock>();
        var pending = new StringBuilder();
        // Null while no block is open; otherwise, the kind of block being gathered.
        DocBlockKind? pendingKind = null;

        void Flush()
        {
            // A block needs both a kind and some text. Whether or not one is added, the buffer and
            // kind are always reset.
            if (pendingKind is { } kind && pending.Length > 0)
                blocks.Add(new DocBlock(kind, Inline(pending.ToString())));
            pending.Clear();
            pendingKind = null;
        }

        // CRLF becomes LF before splitting. A null document becomes one empty line and so an empty
        // list.
        foreach (string raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.TrimEnd();
            string t = line.TrimStart();
            if (t.Length == 0) { Flush(); continue; }

            // Headings are always single-line blocks, and they close whatever was pending.
            if (Heading(t) is var (depth, text)) { Flush(); blocks.Add(new DocBlock(depth, Inline(text))); continue; }

            // Only "* " or "- " followed by text starts a bullet. "-text" without the space, or
            // "1. item", falls through as paragraph text.
            if (t.Length >= 2 && (t[0] == '*' || t[0] == '-') && t[1] == ' ')
            { Flush(); pendingKind = DocBlockKind.Bullet; pending.Append(t[2..].Trim()); continue; }

            // A line indented under a bullet continues it (the guides' wrapped bullets).
            bool continues = line.Length > t.Length;
            // An unindented line after a bullet closes it and starts a paragraph. For example, "
            // more words" joins the bullet above, while "more words" begins a new paragraph.
            if (pendingKind == DocBlockKind.Bullet && !continues) Flush();

            // A paragraph keeps every following non-blank line, indented or not, joined with
            // single spaces.
            pendingKind ??= DocBlockKind.Paragraph;
            if (pending.Length > 0) pending.Append(' ');
            pending.Append(t);
        }
        // The last block has no blank line after it, so it is flushed here.
        Flush();
        return blocks;
    }

    private static (DocBlockKind Kind, string Text)? Heading(string line)
    {
        int depth = 0;
        while (depth < line.Length && line[depth] == '#') depth++;
        // The line needs one to three '#' followed by a space. "####", "#x" and a lone "#" stay
        // paragraph text, while "## Setup" gives Heading2 "Setup".
        if (depth < 1 || depth > 3 || depth >= line.Length || line[depth] != ' ') return null;
        DocBlockKind kind = depth switch { 1 => DocBlockKind.Heading1, 2 => DocBlockKind.Heading2, _ => DocBlockKind.Heading3 };
        return (kind, line[(depth + 1)..].Trim());
    }

    /// <summary>
    /// Splits ** and ` markers into spans; anything else stays literal. Unbalanced markers
    /// render as their own characters rather than swallowing the rest of the paragraph.
    /// </summary>
    public static IReadOnlyList<DocSpan> Inline(string text)
    {
        var spans = new List<DocSpan>();
        var buf = new StringBuilder();
        // Bold is a toggle carried across spans; code spans also take the bold state in force.
        bool bold = false;

        void Emit()
        { if (buf.Length > 0) { spans.Add(new DocSpan(buf.ToString(), Bold: bold)); buf.Clear(); } }

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '`')
            {
                // Any match is after i, so close > 0 means "found". An unmatched backtick falls
                // through and is kept as a literal character.
                int close = text.IndexOf('`', i + 1);
                if (close > 0)
                {
                    Emit();
                    // Text between backticks is taken verbatim, so ** inside code is no bold
                    // marker. "``" gives an empty code span.
                    spans.Add(new DocSpan(text[(i + 1)..close], Bold: bold, Code: true));
                    i = close;
                    continue;
                }
            }

            // Opening bold needs a later ** to pair with, while closing needs nothing. So "a ** b"
            // keeps its asterisks, and "**x**" makes x bold; i++ skips the second '*'.
            if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*' && (bold || text.IndexOf("**", i + 2, StringComparison.Ordinal) > 0))
            { Emit(); bold = !bold; i++; continue; }

            buf.Append(text[i]);
        }
        // Flushes the last run of text; empty input gives no spans.
        Emit();
        return spans;
    }
}
