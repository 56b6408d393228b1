/*
 * Turns Markdown text into a flat list of blocks (heading, paragraph, bullet or numbered list,
 * code, quote, rule), each carrying styled spans. Parse walks the lines with one shared index,
 * trying block kinds in a fixed order. Plain lines collect in a pending paragraph that is flushed
 * when another block starts, a blank line appears or input ends. Inline splits text into spans
 * with one regex, and PlainText flattens a block back to unstyled text. Nothing nests: quotes and
 * list items hold only spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Reliquary.Shared.Text;

/// <summary>
/// Each styled span comes from one alternative of InlineRe, so at most one of Bold, Italic, Code or
/// Link is set on it.
/// </summary>
public sealed record MdSpan(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Link = null);
/// <summary>
/// Kind decides which field holds the content: Spans for heading, paragraph and quote, Items for
/// bullet and numbered, Text for code, and none for rule. Level is nonzero only for headings (1–6).
/// </summary>
public sealed record MdBlock(string Kind, int Level, IReadOnlyList<MdSpan> Spans,
    IReadOnlyList<IReadOnlyList<MdSpan>> Items, string Text)
{
    public bool IsHeading   => Kind == "heading";
    public bool IsParagraph => Kind == "paragraph";
    public bool IsBullet    => Kind == "bullet";
    public bool IsNumbered  => Kind == "numbered";
    public bool IsCode      => Kind == "code";
    public bool IsQuote     => Kind == "quote";
    public bool IsRule      => Kind == "rule";
}

/// <summary>Minimal Markdown → blocks/spans, no third-party deps.</summary>
public static class MarkdownLite
{
    public static IReadOnlyList<MdBlock> Parse(string markdown)
    {
        var blocks = new List<MdBlock>();
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        int i = 0;

        var para = new List<string>();
        // Pending lines are trimmed and joined with single spaces, so "a" then "  b" becomes "a
        // b". It does nothing when nothing is pending.
        void FlushPara()
        {
            if (para.Count == 0) return;
            blocks.Add(new MdBlock("paragraph", 0, Inline(string.Join(" ", para.Select(l => l.Trim()))), Array.Empty<IReadOnlyList<MdSpan>>(), ""));
            para.Clear();
        }

        while (i < lines.Length)
        {
            var raw = lines[i];
            var line = raw.TrimEnd();
            // fenced code
            if (line.StartsWith("```") || line.StartsWith("~~~"))
            {
                FlushPara();
                // The closing fence must start with the same three characters, so "~~~" is not
                // closed by "```". An unclosed fence takes everything to the end of the input, and
                // text after the opening fence is dropped.
                var fence = line[..3];
                var code = new StringBuilder();
                i++;
                while (i < lines.Length && !lines[i].TrimEnd().StartsWith(fence)) { code.Append(lines[i]).Append('\n'); i++; }
                // Steps past the closing fence, or past the end when there was none.
                i++;
                blocks.Add(new MdBlock("code", 0, Array.Empty<MdSpan>(), Array.Empty<IReadOnlyList<MdSpan>>(), code.ToString().TrimEnd('\n')));
                continue;
            }
            if (line.Length == 0) { FlushPara(); i++; continue; }
            // heading
            // A closing run of "#" counts only after a space, so "# C#" keeps its last "#".
            var h = Regex.Match(line, @"^(#{1,6})\s+(.*?)(?:\s+#+)?\s*$");
            // "## Title ##" gives level 2 and text "Title". "#tag", with no space, fails the match
            // and falls through to a paragraph.
            if (h.Success)
            {
                FlushPara();
                blocks.Add(new MdBlock("heading", h.Groups[1].Value.Length, Inline(h.Groups[2].Value), Array.Empty<IReadOnlyList<MdSpan>>(), ""));
                i++;
                continue;
            }
            // horizontal rule — before list, since a spaced "- - -" or "* * *" could also be a bullet
            if (Regex.IsMatch(line, @"^(\*\s*){3,}$|^(-\s*){3,}$|^(_\s*){3,}$"))
            {
                FlushPara();
                blocks.Add(new MdBlock("rule", 0, Array.Empty<MdSpan>(), Array.Empty<IReadOnlyList<MdSpan>>(), ""));
                i++;
                continue;
            }
            // blockquote
            if (line.StartsWith(">"))
            {
                FlushPara();
                var qlines = new List<string>();
                // Consecutive ">" lines merge into one quote. Every leading '>' is trimmed, so ">>
                // x" flattens to "x".
                while (i < lines.Length && lines[i].TrimEnd().StartsWith(">")) { qlines.Add(lines[i].TrimEnd().TrimStart('>').Trim()); i++; }
                blocks.Add(new MdBlock("quote", 0, Inline(string.Join(" ", qlines)), Array.Empty<IReadOnlyList<MdSpan>>(), ""));
                continue;
            }
            // bulleted / numbered lists
            var um = Regex.Match(line, @"^\s*[-*+]\s+(.*)$");
            var om = Regex.Match(line, @"^\s*\d+[.)]\s+(.*)$");
            if (um.Success || om.Success)
            {
                FlushPara();
                var ordered = om.Success;
                var kind = ordered ? "numbered" : "bullet";
                // The list goes on only while lines match the same marker kind. A switch between
                // bullet and numbered starts a new block, and a blank line ends the list.
                var pattern = ordered ? @"^\s*\d+[.)]\s+(.*)$" : @"^\s*[-*+]\s+(.*)$";
                var items = new List<IReadOnlyList<MdSpan>>();
                while (i < lines.Length)
                {
                    var l = lines[i].TrimEnd();
                    var m = Regex.Match(l, pattern);
                    if (!m.Success) break;
                    items.Add(Inline(m.Groups[1].Value));
                    i++;
                    // continuation lines (indented)
                    while (i < lines.Length && lines[i].StartsWith("  ") && lines[i].Trim().Length > 0 && !Regex.IsMatch(lines[i].TrimEnd(), pattern))
                    {
                        var last = items[^1].ToList();
                        last.Add(new MdSpan(" " + lines[i].Trim()));
                        items[^1] = last;
                        i++;
                    }
                }
                blocks.Add(new MdBlock(kind, 0, Array.Empty<MdSpan>(), items, ""));
                continue;
            }
            // indented code block
            if (raw.StartsWith("    ") || raw.StartsWith("\t"))
            {
                FlushPara();
                var code = new StringBuilder();
                while (i < lines.Length && (lines[i].StartsWith("    ") || lines[i].StartsWith("\t") || lines[i].Trim().Length == 0))
                {
                    // A blank line stays only if the next line is indented again. So "    a", "",
                    // "    b" gives "a\n\nb", while a trailing blank line ends the block.
                    if (lines[i].Trim().Length == 0 && (i + 1 >= lines.Length || (!lines[i + 1].StartsWith("    ") && !lines[i + 1].StartsWith("\t")))) break;
                    // Removes exactly four leading spaces or one tab.
                    code.Append(!lines[i].StartsWith("\t") ? (lines[i].Length >= 4 ? lines[i][4..] : "") : lines[i][1..]).Append('\n');
                    i++;
                }
                blocks.Add(new MdBlock("code", 0, Array.Empty<MdSpan>(), Array.Empty<IReadOnlyList<MdSpan>>(), code.ToString().TrimEnd('\n')));
                continue;
            }
            // paragraph — accumulate
            para.Add(raw);
            i++;
        }
        FlushPara();
        return blocks;
    }

    /// <summary>
    /// At each position the alternatives are tried left to right. Code comes first, so markup
    /// inside backticks stays literal, and bold comes before italic, so "**x**" is one bold span. A
    /// link keeps its URL up to the first space or ')' and drops the rest up to ')'. Unmatched
    /// delimiters stay plain text.
    /// </summary>
    private static readonly Regex InlineRe = new Regex(
        @"(?<code>`[^`]+`)|(?<link>\[(?<ltext>[^\]]+)\]\((?<lurl>[^)\s]+)[^)]*\))|(?<bold>\*\*(?<btext>[^*]+)\*\*|__(?<btext2>[^_]+)__)|(?<italic>\*(?<itext>[^*]+)\*|_(?<itext2>[^_]+)_)",
        RegexOptions.Compiled);

    public static IReadOnlyList<MdSpan> Inline(string text)
    {
        var spans = new List<MdSpan>();
        int pos = 0;
        foreach (Match m in InlineRe.Matches(text))
        {
            // Text between matches becomes an unstyled span.
            if (m.Index > pos) spans.Add(new MdSpan(text[pos..m.Index]));
            if (m.Groups["code"].Success)
                spans.Add(new MdSpan(m.Value[1..^1], Code: true));
            else if (m.Groups["link"].Success)
                spans.Add(new MdSpan(m.Groups["ltext"].Value, Link: m.Groups["lurl"].Value));
            else if (m.Groups["bold"].Success)
                spans.Add(new MdSpan(m.Groups["btext"].Success ? m.Groups["btext"].Value : m.Groups["btext2"].Value, Bold: true));
            else
                spans.Add(new MdSpan(m.Groups["itext"].Success ? m.Groups["itext"].Value : m.Groups["itext2"].Value, Italic: true));
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) spans.Add(new MdSpan(text[pos..]));
        // Empty input still yields one empty span, so callers always get at least one.
        if (spans.Count == 0) spans.Add(new MdSpan(""));
        return spans;
    }

    public static string PlainText(MdBlock b)
    {
        if (b.IsCode) return b.Text;
        // List blocks give one line per item.
        if (b.Items.Count > 0) return string.Join("\n", b.Items.Select(it => string.Concat(it.Select(s => s.Text))));
        return string.Concat(b.Spans.Select(s => s.Text));
    }
}
