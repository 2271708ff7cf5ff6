/*
 * Renders Markdown in two stages. Renderer.Blocks walks the lines and hands each top-level
 * construct (fence, ATX heading, rule, quote, list, table, paragraph) to a method that returns the
 * index of the first line it did not consume; nested content recurses back into Blocks up to a
 * fixed depth. Inline lifts escapes, code spans, images and links into numbered placeholder slots,
 * HTML-escapes the remaining text, applies the emphasis regexes and then substitutes the slots
 * back. Render returns the HTML with a TOC gathered from the headings. ToEditor runs the same
 * renderer in editor mode, with Spans recording each top-level block so the source can be cut into
 * verbatim pieces that line up with their HTML. A Renderer holds per-document state (heading ids,
 * TOC, depth), so each call builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// Raw-Markdown-in, HTML-out for the docs reader and editor. Self-contained Markdown renderer
/// (CommonMark-like subset plus GitHub Flavored Markdown tables, strikethrough, task lists and alerts).
/// Hardened: HTML escaped, raw HTML never passes through, link targets are allow-listed
/// (http/https/mailto/tel/relative), generated anchors are unique slugs, and recursion depth is
/// bounded. The inline regexes run with a match timeout.
/// </summary>
public static partial class DocsMarkdown
{
    /// <summary>
    /// One top-level block of the body: its exact Markdown source and its editor rendering.
    /// </summary>
    /// <param name="Raw">Exact Markdown source of the block, verbatim.</param>
    /// <param name="Html">Its editor rendering.</param>
    public sealed record EditorBlock(string Raw, string Html);

    /// <summary>Body split into its editable levels; Lead is the source above the first.</summary>
    /// <param name="Lead">Source above the first level, verbatim.</param>
    /// <param name="Blocks">Every editable level in document order.</param>
    public sealed record EditorDoc(string Lead, IReadOnlyList<EditorBlock> Blocks);

    /// <summary>
    /// Split the Markdown into its editable levels: one entry per top-level block
    /// (heading, list, table, paragraph, quote, code block), with verbatim sources.
    /// The grouping is Blocks' own decision, captured at its top depth, so the editor folds
    /// exactly what the renderer would.
    /// </summary>
    public static EditorDoc ToEditor(string? markdown, Options? options = null)
    {
        var all = markdown ?? "";
        var raw = new List<string>();
        var start = 0;
        // Splits into lines that keep their own terminator (\r\n, \n or a lone \r), so
        // concatenating raw rebuilds the input exactly; "a\r\nb" gives ["a\r\n", "b"].
        for (var i = 0; i < all.Length; i++)
        {
            // A \r\n pair counts as one terminator, and i++ skips the \n so it does not also end
            // an empty line.
            if (all[i] == '\r' && i + 1 < all.Length && all[i + 1] == '\n') { raw.Add(all[start..(i + 2)]); start = i + 2; i++; }
            else if (all[i] is '\n' or '\r') { raw.Add(all[start..(i + 1)]); start = i + 1; }
        }
        // The tail after the last terminator is always added, even when empty, so raw holds one
        // entry for every line the renderer sees.
        raw.Add(all[start..]);
        // Only ResolveDoc and AlertTitle are carried over: Editor is forced on and the copy labels
        // stay empty. Setting Spans to a list is what makes Blocks record the top-level ranges.
        var o = options ?? new();
        var r = new Renderer(new Options
        {
            ResolveDoc = o.ResolveDoc,
            AlertTitle = o.AlertTitle,
            Editor = true
        }) { Spans = [] };
        // Stripping only the terminators keeps the indexes aligned with raw, so a span's line
        // numbers index both lists.
        var lines = raw.Select(l => l.TrimEnd('\r', '\n')).ToList();
        // TopTabs gets the lines before tab expansion, so code block bodies keep their tabs.
        r.TopTabs = lines;
        // Tabs become four spaces so that indentation tests count columns.
        var html = r.Blocks(lines.Select(l => l.Replace("\t", "    ")).ToList());
        // Raw is the exact source by line offsets, never re-joined from the lines.
        string Lines(int from, int to) => string.Concat(raw.Skip(from).Take(to - from));
        var spans = r.Spans!;
        var blocks = new List<EditorBlock>(spans.Count);
        for (var k = 0; k < spans.Count; k++)
        {
            // A block's source runs up to the next block's first line, so blank lines after a
            // block belong to it; the last block runs to the end of the input. Span End is not
            // used here.
            var end = k + 1 < spans.Count ? spans[k + 1].Start : raw.Count;
            blocks.Add(new EditorBlock(Lines(spans[k].Start, end), html[spans[k].HtmlFrom..spans[k].HtmlTo]));
        }
        // Lead is the source before the first block, such as leading blank lines; with no blocks
        // at all the whole input is the lead.
        return new EditorDoc(spans.Count == 0 ? all : Lines(0, spans[0].Start), blocks);
    }

    /// <summary>Escape the five HTML-special characters.</summary>
    public static string EscapeHtml(string? s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>Render Markdown to sanitized HTML.</summary>
    public static RenderedDoc Render(string? markdown, Options? options = null)
    {
        // A new Renderer per call keeps heading ids and the TOC scoped to one document.
        var r = new Renderer(options ?? new Options());
        // Line endings are normalized to \n before splitting; unlike ToEditor, terminators are
        // dropped because only HTML is returned.
        var lines = (markdown ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        r.TopTabs = lines;
        // Toc is filled as a side effect of Blocks, so it must be read after Blocks returns;
        // argument order guarantees that here.
        return new RenderedDoc(r.Blocks(lines.Select(l => l.Replace("\t", "    ")).ToList()), r.Toc);
    }

    /// <summary>HTML to plain text.</summary>
    public static string Plain(string? html)
    {
        // Block closing tags become spaces first so that adjacent blocks do not run together
        // ("<p>a</p><p>b</p>" gives "a b"); then all tags are dropped, entities decoded and
        // whitespace runs collapsed.
        var text = TagRx().Replace(BlockEndRx().Replace(html ?? "", " "), "");
        text = WebUtility.HtmlDecode(text);
        return SpaceRx().Replace(text, " ").Trim();
    }

    /// <summary>Give rendered headings stable unique ids and build a TOC from them.</summary>
    public static RenderedDoc FromHtml(string? html)
    {
        // Rewrites each h1–h6 element of rendered HTML, so ids are assigned in document order and
        // a repeated heading text gets a numbered suffix.
        var toc = new List<TocEntry>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        return new RenderedDoc(HeadingRx().Replace(html ?? "", m =>
        {
            // The level is the captured digit character minus '0'.
            var level = m.Groups[1].Value[0] - '0';
            var inner = m.Groups[3].Value;
            var text = Plain(inner);
            var id = UniqueId(text, used);
            // Only h2 and h3 with non-empty text enter the TOC, the same rule Renderer.Heading
            // applies.
            if (level is 2 or 3 && text.Length > 0) toc.Add(new TocEntry(level, id, text));
            // Any existing id attribute is removed from the captured attributes so the element
            // ends up with exactly one id.
            var attrs = IdAttrRx().Replace(m.Groups[2].Value, "");
            return $"<h{level}{attrs} id=\"{id}\">{inner}</h{level}>";
        }), toc);
    }

    /// <summary>German-friendly slug with a numeric suffix on collision (deterministic).</summary>
    internal static string UniqueId(string text, HashSet<string> used)
    {
        // Letters and digits are kept lowercased, with ä ö ü ß transliterated; each run of other
        // characters becomes one hyphen and no hyphen is added at the start. "Über uns & mehr!"
        // gives "ueber-uns-mehr".
        var sb = new StringBuilder();
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch switch { 'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'ß' => "ss", _ => ch.ToString() });
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var id = sb.ToString().Trim('-');
        // An empty slug falls back to a fixed id, so id[0] below always exists.
        if (id.Length == 0) id = "abschnitt";
        // The slug is capped at 60 characters, and a hyphen left at the cut is trimmed.
        if (id.Length > 60) id = id[..60].Trim('-');
        // Slugs starting with a digit get "h-" in front, so "3 steps" gives "h-3-steps".
        if (char.IsDigit(id[0])) id = "h-" + id;
        var candidate = id;
        // used.Add both tests and reserves the id; on a collision the suffix counts up from 2, so
        // three headings named "Setup" get setup, setup-2 and setup-3.
        for (var n = 2; !used.Add(candidate); n++) candidate = $"{id}-{n.ToString(CultureInfo.InvariantCulture)}";
        return candidate;
    }

    /// <summary>Allow-list for link and image targets.</summary>
    public static bool SafeUrl(string url)
    {
        url = url.Trim();
        // Rejects empty, protocol-relative (//) and backslash-leading targets, and any target
        // containing a control character, a quote, angle brackets or a backtick.
        if (url.Length == 0 || url.StartsWith("//", StringComparison.Ordinal) || url.StartsWith("\\", StringComparison.Ordinal)) return false;
        if (url.Any(c => char.IsControl(c) || c is '"' or '<' or '>' or '`')) return false;
        var colon = url.IndexOf(':');
        var slash = url.IndexOfAny(['/', '?', '#']);
        // With no colon, or with a /, ? or # before the first colon, the target is relative and
        // accepted; "guide/a:b" and "#top" pass, while "ftp:x" has scheme ftp and fails.
        if (colon < 0 || (slash >= 0 && slash < colon)) return true;
        // The scheme is compared in lowercase against the allow-list.
        var scheme = url[..colon].ToLowerInvariant();
        return scheme is "http" or "https" or "mailto" or "tel";
    }

    /// <summary>
    /// The lazy body and the \1 backreference pair each opening tag with the next closing tag of
    /// the same level; group 2 holds the attributes and group 3 the content.
    /// </summary>
    [GeneratedRegex(@"<h([1-6])(\s[^>]*)?>(.*?)</h\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HeadingRx();

    /// <summary>
    /// Matches an id attribute with its leading whitespace and a double-quoted, single-quoted or
    /// bare value.
    /// </summary>
    [GeneratedRegex(@"\s+id\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex IdAttrRx();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex TagRx();

    /// <summary>
    /// Closing tags of block elements, which Plain turns into spaces.
    /// </summary>
    [GeneratedRegex(@"</(p|h[1-6]|li|pre|td|th|div|blockquote|tr)>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEndRx();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpaceRx();

    public sealed class Options
    {
        /// <summary>
        /// Maps a doc: path with its slashes trimmed to a link target; null means the page does not
        /// resolve.
        /// </summary>
        public Func<string, string?>? ResolveDoc { get; init; }
        /// <summary>
        /// Maps an alert kind, in lowercase, to its displayed title; without it the kind itself is
        /// shown.
        /// </summary>
        public Func<string, string>? AlertTitle { get; init; }
        /// <summary>
        /// An empty CopyLabel leaves reader code blocks without a copy button.
        /// </summary>
        public string CopyLabel { get; init; } = "";
        public string CopiedLabel { get; init; } = "";
        /// <summary>
        /// When true, renders for the editor view: headings without anchors, code and callout
        /// heads marked non-editable, task boxes enabled, and doc: links kept as written
        /// (flagged when they do not resolve). When false (the default, used by the published
        /// reader), headings get anchors and code blocks get the copy button.
        /// </summary>
        public bool Editor { get; init; }
    }

    /// <summary>Match timeout of the inline regexes, in milliseconds.</summary>
    private const int RegexBudgetMs = 200;

    private static readonly char[] Special = ['&', '<', '>', '"', '\''];

    private sealed partial class Renderer
    {
        private readonly Options _o;
        /// <summary>
        /// Nesting level of the running Blocks call; 1 is the top level.
        /// </summary>
        private int _depth;
        /// <summary>
        /// The list passed to the first top-level Blocks call. Code compares against it by
        /// reference to know whether its line indexes also index TopTabs.
        /// </summary>
        private IReadOnlyList<string>? _top;

        /// <summary>Top-level blocks: first line, end line, and their range in the output HTML.</summary>
        public List<(int Start, int End, int HtmlFrom, int HtmlTo)>? Spans { get; init; }

        /// <summary>Top-level lines with their tabs intact, used for code block bodies.</summary>
        public IReadOnlyList<string>? TopTabs { get; set; }

        /// <summary>
        /// Shared by every heading of one render, including nested ones, so slugs stay unique
        /// across the whole document.
        /// </summary>
        private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

        public List<TocEntry> Toc { get; } = [];

        public Renderer(Options o) => _o = o;

        public string Blocks(IReadOnlyList<string> lines)
        {
            // Beyond 12 nested levels, the remaining lines become one escaped paragraph instead of
            // recursing further; the decrement keeps the counter balanced.
            if (++_depth > 12)
            {
                _depth--;
                return "<p>" + EscapeHtml(string.Join(" ", lines)) + "</p>";
            }
            // Captured once, on the first top-level call.
            if (_depth == 1 && _top == null) _top = lines;
            var sb = new StringBuilder();
            var i = 0;
            while (i < lines.Count)
            {
                // Blank lines between blocks are skipped and belong to no span.
                if (lines[i].Trim().Length == 0)
                {
                    i++;
                    continue;
                }
                var start = i;
                var htmlFrom = sb.Length;
                // Each handler consumes at least one line and returns the index after it, so the
                // loop always advances.
                i = Block(lines, i, sb);
                // Only top-level blocks are recorded, with their line range and the HTML offsets
                // before and after their output.
                if (_depth == 1) Spans?.Add((start, i, htmlFrom, sb.Length));
            }
            _depth--;
            return sb.ToString();
        }

        private int Block(IReadOnlyList<string> lines, int i, StringBuilder sb)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            var indent = line.Length - trimmed.Length;
            // The tests run in precedence order: fence, ATX heading, rule, quote, list, table,
            // paragraph. So "* * *" is a rule, not a list. Four or more spaces of indent rule out
            // every construct except a table found by its separator row.
            if (indent < 4 && FenceRx().Match(trimmed) is { Success: true } fence) return Code(lines, i, indent, fence, sb);
            if (indent < 4 && AtxRx().Match(trimmed) is { Success: true } atx)
            {
                Heading(atx.Groups[1].Value.Length, atx.Groups[2].Value, sb);
                return i + 1;
            }
            if (indent < 4 && HrRx().IsMatch(trimmed))
            {
                sb.Append("<hr>");
                return i + 1;
            }
            if (indent < 4 && trimmed.StartsWith('>')) return Quote(lines, i, sb);
            if (indent < 4 && ListRx().Match(line).Success) return List(lines, i, sb);
            // A table starts on a line beginning with |, or on any line with a | whose next line
            // is a separator row. Table returns i unchanged when no separator follows, and the
            // line then becomes a paragraph.
            if ((indent < 4 && trimmed.StartsWith('|')) || (i + 1 < lines.Count && trimmed.Contains('|') && TableSepRx().IsMatch(lines[i + 1].Trim())))
            {
                var next = Table(lines, i, sb);
                if (next > i) return next;
            }
            return Paragraph(lines, i, sb);
        }

        private void Heading(int level, string raw, StringBuilder sb)
        {
            // Closing hashes are removed before inline rendering, so "Setup ##" gives "Setup" and
            // a heading made only of hashes becomes empty.
            var html = Inline(ClosingHashesRx().Replace(raw, "").Trim());
            // The slug comes from the plain text of the rendered inline HTML, so markup and link
            // syntax never reach the id.
            var text = Plain(html);
            var id = UniqueId(text, _ids);
            if (level is 2 or 3 && text.Length > 0) Toc.Add(new TocEntry(level, id, text));
            // The editor form carries no id, but the id is still reserved and the TOC still
            // filled, so later ids match the reader's.
            if (_o.Editor)
            {
                sb.Append($"<h{level}>{html}</h{level}>");
                return;
            }
            sb.Append($"<h{level} id=\"{id}\">{html}<a class=\"docs-anchor\" href=\"#{id}\" aria-hidden=\"true\" tabindex=\"-1\">#</a></h{level}>");
        }

        private int Code(IReadOnlyList<string> lines, int start, int indent, Match fence, StringBuilder sb)
        {
            // The marker is the whole opening run, for example four backticks; the closer must use
            // the same character and be at least as long.
            var marker = fence.Groups[1].Value;
            // The language is the first word of the info string, filtered to ASCII letters, digits
            // and # + - . and lowercased: "C# demo" gives "c#".
            var lang = new string(fence.Groups[2].Value.Trim().Split(' ', 2)[0]
                .Where(c => char.IsAsciiLetterOrDigit(c) || c is '#' or '+' or '-' or '.').ToArray()).ToLowerInvariant();
            var body = new List<string>();
            var i = start + 1;
            for (; i < lines.Count; i++)
            {
                var t = lines[i].TrimStart();
                // A closer consists only of the marker character and is at least as long as the
                // opener, so ``` does not close a ```` block. Without a closer the block runs to
                // the end of the lines.
                if (t.StartsWith(marker, StringComparison.Ordinal) && t.Trim().All(c => c == marker[0]) && t.Trim().Length >= marker.Length)
                {
                    // Advances past the closing fence so it is consumed with the block.
                    i++;
                    break;
                }
                // At top level the line with its original tabs is used. Nested lists are rebuilt
                // by the caller, so their indexes do not match TopTabs and the reference check
                // excludes them.
                var line = ReferenceEquals(lines, _top) && TopTabs is { } tabs && i < tabs.Count ? tabs[i] : lines[i];
                var cut = 0;
                while (cut < indent && cut < line.Length && line[cut] == ' ') cut++;
                body.Add(line[cut..]);
            }
            var cls = lang.Length > 0 ? " class=\"language-" + EscapeHtml(lang) + "\"" : "";
            var langLabel = lang.Length > 0 ? "<span class=\"docs-code-lang\">" + EscapeHtml(lang) + "</span>" : "";
            if (_o.Editor)
            {
                // The editor always emits the head, even with an empty language, and marks it
                // non-editable; Unmarked drops the slot marker characters before escaping.
                sb.Append($"<div class=\"docs-code docs-code-has-head\" data-lang=\"{EscapeHtml(lang)}\"><div class=\"docs-code-head\" contenteditable=\"false\"><span class=\"docs-code-lang\" data-docs-lang>{EscapeHtml(lang)}</span></div><pre><code{cls}>{EscapeHtml(Unmarked(string.Join("\n", body)))}</code></pre></div>");
                return i;
            }
            var copy = _o.CopyLabel.Length > 0
                ? $"<button type=\"button\" class=\"docs-copy\" data-docs-copy data-copied=\"{EscapeHtml(_o.CopiedLabel)}\" hidden>{EscapeHtml(_o.CopyLabel)}</button>"
                : "";
            // A head is emitted when there is a language label or a copy button; an empty span
            // stands in for a missing label.
            var head = langLabel.Length + copy.Length > 0
                ? "<div class=\"docs-code-head\">" + (langLabel.Length > 0 ? langLabel : "<span></span>") + copy + "</div>"
                : "";
            sb.Append($"<div class=\"docs-code{(head.Length > 0 ? " docs-code-has-head" : "")}\">{head}<pre><code{cls}>{EscapeHtml(Unmarked(string.Join("\n", body)))}</code></pre></div>");
            return i;
        }

        private static string Unmarked(string s) => s.Replace("\u0001", "").Replace("\u0002", "");

        private int Quote(IReadOnlyList<string> lines, int start, StringBuilder sb)
        {
            var body = new List<string>();
            var i = start;
            for (; i < lines.Count; i++)
            {
                var t = lines[i].TrimStart();
                // Strips the > and at most one following space.
                if (t.StartsWith('>')) body.Add(t.Length > 1 && t[1] == ' ' ? t[2..] : t[1..]);
                else if (t.Length > 0 && body.Count > 0 && body[^1].Trim().Length > 0 && !FenceRx().IsMatch(t) && !AtxRx().IsMatch(t)) body.Add(t);
                else break;
            }
            // A first line of exactly [!NOTE], [!TIP], [!IMPORTANT], [!WARNING] or [!CAUTION] (any
            // case) turns the quote into a callout; the marker line is dropped and the rest
            // rendered as blocks.
            if (body.Count > 0 && AlertRx().Match(body[0].Trim()) is { Success: true } alert)
            {
                // AlertRx admits only those five words, so the lowercased kind goes into the class
                // names unescaped.
                var kind = alert.Groups[1].Value.ToLowerInvariant();
                var rest = body.Skip(1).ToList();
                var title = _o.AlertTitle?.Invoke(kind) ?? kind;
                sb.Append(_o.Editor
                    ? $"<div class=\"docs-callout docs-callout-{kind}\" data-kind=\"{kind}\"><p class=\"docs-callout-title\" contenteditable=\"false\">{EscapeHtml(title)}</p>{Blocks(rest)}</div>"
                    : $"<div class=\"docs-callout docs-callout-{kind}\" role=\"note\"><p class=\"docs-callout-title\">{EscapeHtml(title)}</p>{Blocks(rest)}</div>");
                return i;
            }
            sb.Append("<blockquote>").Append(Blocks(body)).Append("</blockquote>");
            return i;
        }

        private int List(IReadOnlyList<string> lines, int start, StringBuilder sb)
        {
            var first = ListRx().Match(lines[start]);
            var ordered = char.IsDigit(first.Groups[2].Value[0]);
            var indent = first.Groups[1].Value.Length;
            var items = new List<List<string>>();
            var loose = false;
            var i = start;
            // The start number comes from the marker digits with . or ) removed, so "3." gives 3;
            // \d{1,9} keeps it within int. It is written out only when it is not 1.
            var startNumber = ordered && int.TryParse(first.Groups[2].Value.TrimEnd('.', ')'), out var number) ? number : 1;
            while (i < lines.Count)
            {
                var line = lines[i];
                var m = ListRx().Match(line);
                // A new item is a marker line indented at most one space more than the first
                // marker and of the same kind; a bullet after numbered items falls to the later
                // branches and ends the list.
                if (m.Success && m.Groups[1].Value.Length <= indent + 1 && char.IsDigit(m.Groups[2].Value[0]) == ordered)
                {
                    items.Add([m.Groups[3].Value]);
                    i++;
                }
                else if (line.Trim().Length == 0)
                {
                    var next = i + 1 < lines.Count ? lines[i + 1] : "";
                    var nm = ListRx().Match(next);
                    var nextIndent = next.Length - next.TrimStart().Length;
                    // At a blank line, the list ends if the next line is blank too, or sits at
                    // item indent without a same-kind marker; otherwise the blank stays inside the
                    // current item.
                    if (next.Trim().Length == 0
                        || (nextIndent <= indent + 1 && (!nm.Success || nm.Groups[1].Value.Length > indent + 1 || char.IsDigit(nm.Groups[2].Value[0]) != ordered)))
                        break;
                    // A blank before a same-level item, or before indented continuation text,
                    // makes the whole list loose; a blank before a deeper nested marker does not.
                    if (!nm.Success || nm.Groups[1].Value.Length <= indent + 1) loose = true;
                    items[^1].Add("");
                    i++;
                }
                else
                {
                    var lineIndent = line.Length - line.TrimStart().Length;
                    // A non-blank line at item indent without a marker ends the list unless it
                    // lazily continues a non-blank line; a block start or a rule there always ends
                    // it.
                    if (lineIndent <= indent + 1
                        && (items.Count == 0 || items[^1][^1].Trim().Length == 0 || BlockStartRx().IsMatch(line.TrimStart()) || HrRx().IsMatch(line.TrimStart())))
                        break;
                    // Continuation lines lose the item's content offset, at least 2: for "1. " at
                    // indent 0 that is 3, so "   text" becomes "text". A line indented less loses
                    // only its own indent.
                    var cut = Math.Min(lineIndent, indent + Math.Max(2, first.Groups[2].Value.Length + 1));
                    items[^1].Add(line[cut..]);
                    i++;
                }
            }
            var tag = ordered ? "ol" : "ul";
            sb.Append(ordered && startNumber != 1 ? $"<ol start=\"{startNumber}\">" : "<" + tag + ">");
            foreach (var item in items)
            {
                var head = item[0];
                var task = TaskRx().Match(head);
                var box = "";
                if (task.Success)
                {
                    // In the reader the checkbox is disabled; it is checked for [x] or [X].
                    box = "<input type=\"checkbox\"" + (_o.Editor ? "" : " disabled") + (task.Groups[1].Value.Trim().Length > 0 ? " checked" : "") + "> ";
                    item[0] = head[task.Length..];
                }
                // An item is tight when the list is not loose and no blank line appears inside the
                // item.
                var tight = !loose && !item.Skip(1).Any(l => l.Trim().Length == 0);
                string content;
                // A one-line tight item renders inline without <p>. A longer tight item renders
                // its leading non-block lines inline and the rest, such as a nested list, as
                // blocks. Loose items go through Blocks, so their text gets <p>.
                if (tight && item.Count == 1)
                {
                    content = Inline(item[0]);
                }
                else if (tight)
                {
                    var lead = item.TakeWhile(l => !BlockStartRx().IsMatch(l.TrimStart())).ToList();
                    content = Inline(string.Join("\n", lead)) + Blocks(item.Skip(lead.Count).ToList());
                }
                else
                {
                    content = Blocks(item);
                }
                sb.Append(task.Success ? "<li class=\"docs-task\">" : "<li>").Append(box).Append(content).Append("</li>");
            }
            sb.Append($"</{tag}>");
            return i;
        }

        private int Table(IReadOnlyList<string> lines, int start, StringBuilder sb)
        {
            // Without a separator row on the next line, returns start so that Block falls back to
            // a paragraph.
            if (start + 1 >= lines.Count || !TableSepRx().IsMatch(lines[start + 1].Trim())) return start;
            var head = Cells(lines[start]);
            // Alignment per separator cell: ":--:" is center, "--:" is right, ":--" is left, and
            // plain dashes give none.
            var aligns = Cells(lines[start + 1]).Select(c =>
            {
                var t = c.Trim();
                if (t.StartsWith(':') && t.EndsWith(':')) return "center";
                if (t.EndsWith(':')) return "right";
                return t.StartsWith(':') ? "left" : "";
            }).ToList();
            string Align(int col) => col < aligns.Count && aligns[col].Length > 0 ? " style=\"text-align:" + aligns[col] + "\"" : "";
            sb.Append("<div class=\"docs-table\"><table><thead><tr>");
            // The header fixes the column count: extra body cells are dropped and missing ones
            // become empty cells.
            for (var c = 0; c < head.Count; c++) sb.Append($"<th{Align(c)}>{Inline(head[c].Trim())}</th>");
            sb.Append("</tr></thead><tbody>");
            var i = start + 2;
            // Body rows continue while lines are non-blank and contain a |.
            for (; i < lines.Count && lines[i].Trim().Length > 0 && lines[i].Contains('|'); i++)
            {
                var cells = Cells(lines[i]);
                sb.Append("<tr>");
                for (var c = 0; c < head.Count; c++) sb.Append($"<td{Align(c)}>{(c < cells.Count ? Inline(cells[c].Trim()) : "")}</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table></div>");
            return i;
        }

        private static List<string> Cells(string row)
        {
            var s = row.Trim();
            // One outer pipe is removed at each end, except a trailing pipe escaped as \|.
            if (s.StartsWith('|')) s = s[1..];
            if (s.EndsWith('|') && !s.EndsWith("\\|", StringComparison.Ordinal)) s = s[..^1];
            var cells = new List<string>();
            var cell = new StringBuilder();
            var inCode = false;
            for (var i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                // \| becomes a literal | inside the cell, inside code too, because this check runs
                // before the backtick toggle.
                if (ch == '\\' && i + 1 < s.Length && s[i + 1] == '|')
                {
                    cell.Append('|');
                    i++;
                    continue;
                }
                // Each backtick toggles code mode, and pipes inside code do not split cells, so "|
                // a | `x|y` |" gives " a " and " `x|y` ".
                if (ch == '`') inCode = !inCode;
                if (ch == '|' && !inCode)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else
                {
                    cell.Append(ch);
                }
            }
            cells.Add(cell.ToString());
            return cells;
        }

        private int Paragraph(IReadOnlyList<string> lines, int start, StringBuilder sb)
        {
            var body = new List<string>();
            var i = start;
            for (; i < lines.Count; i++)
            {
                var line = lines[i];
                // A paragraph ends at a blank line or, after its first line, at a block start
                // indented under four spaces; lines starting with | do not end it.
                if (line.Trim().Length == 0 || (i > start && BlockStartRx().IsMatch(line.TrimStart()) && line.Length - line.TrimStart().Length < 4)) break;
                body.Add(line);
            }
            if (body.Count == 0)
            {
                body.Add(lines[i]);
                i++;
            }
            // Lines are left-trimmed and joined with \n so HardBreakRx can still find line ends.
            sb.Append("<p>").Append(Inline(string.Join("\n", body.Select(l => l.TrimStart())))).Append("</p>");
            return i;
        }

        public string Inline(string text) =>
            Inline(text.Replace("\u0001", "").Replace("\u0002", ""), [], false);

        private string Inline(string text, List<string> slots, bool inLink)
        {
            string AddSlot(string html)
            {
                slots.Add(html);
                return "\u0001" + (slots.Count - 1).ToString(CultureInfo.InvariantCulture) + "\u0002";
            }

            string ResolveSlots(string s)
            {
                // A slot can hold another slot's marker, as when a link label contains a code
                // span, so resolution repeats for at most 8 passes.
                for (var pass = 0; pass < 8 && s.Contains('\u0001'); pass++) s = SlotRx().Replace(s, ResolveSlot);
                return s;
            }

            string ResolveSlot(Match m) =>
                int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n < slots.Count ? slots[n] : "";

            // For attribute values: each slot marker becomes the slot's text with tags stripped
            // and entities decoded, so an escaped \_ in a URL yields "_"; the callers escape the
            // result again.
            string PlainSlots(string s) => SlotRx().Replace(s, m =>
                int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n < slots.Count
                    ? WebUtility.HtmlDecode(TagRx().Replace(ResolveSlots(slots[n]), "")).Replace("\u0001", "").Replace("\u0002", "")
                    : "");

            string ProtectEscapes(string t) => EscapeRx().Replace(t, ProtectEscape);

            // An escaped character is stored already escaped, so later steps never read it as
            // syntax; "\*" stays a literal asterisk.
            string ProtectEscape(Match m) => AddSlot(EscapeHtml(m.Groups[1].Value));

            string ProtectCodeSpans(string t) => CodeSpanRx().Replace(t, ProtectCodeSpan);

            // The backreference pairs backtick runs of equal length; the content is trimmed and
            // escaped. Escapes do not apply inside code, so each escape slot in it gets its
            // backslash back: `C:\.x` stays "C:\.x".
            string ProtectCodeSpan(Match m) => AddSlot("<code>" + EscapeHtml(SlotRx().Replace(m.Groups[2].Value,
                s => "\\" + WebUtility.HtmlDecode(ResolveSlot(s))).Trim()) + "</code>");

            string ProtectImages(string t) => ImageRx().Replace(t, ProtectImage);

            string ProtectImage(Match m)
            {
                var alt = PlainSlots(m.Groups[1].Value);
                var src = PlainSlots(m.Groups[2].Value).Trim();
                // An image whose source fails SafeUrl is reduced to its escaped alt text.
                if (!SafeUrl(src)) return AddSlot(EscapeHtml(alt));
                var title = m.Groups[3].Success ? " title=\"" + EscapeHtml(PlainSlots(m.Groups[3].Value)) + "\"" : "";
                return AddSlot($"<img src=\"{EscapeHtml(src)}\" alt=\"{EscapeHtml(alt)}\"{title} loading=\"lazy\">");
            }

            string ProtectLinks(string t) => LinkRx().Replace(t, ProtectLink);

            string ProtectLink(Match m)
            {
                // The label is rendered with the same slots and inLink set, so links nested in it
                // collapse to their labels and bare URLs in it stay unlinked.
                var label = Inline(m.Groups[1].Value, slots, true);
                var href = PlainSlots(m.Groups[2].Value).Trim();
                var title = m.Groups[3].Success ? " title=\"" + EscapeHtml(PlainSlots(m.Groups[3].Value)) + "\"" : "";
                // Inside another link's label a link contributes only its label.
                if (inLink) return AddSlot(label);
                if (href.StartsWith("doc:", StringComparison.OrdinalIgnoreCase))
                {
                    var path = href[4..];
                    var fragment = "";
                    var hash = path.IndexOf('#');
                    if (hash >= 0)
                    {
                        fragment = path[hash..];
                        path = path[..hash];
                    }
                    if (_o.Editor)
                    {
                        // The editor keeps the href as written; it is flagged broken only when
                        // ResolveDoc exists, the path is non-empty and ResolveDoc returns null.
                        var broken = _o.ResolveDoc != null && path.Trim('/').Length > 0 && _o.ResolveDoc(path.Trim('/')) == null;
                        return AddSlot($"<a href=\"{EscapeHtml(href)}\" class=\"docs-doclink{(broken ? " docs-broken" : "")}\"{title}>{label}</a>");
                    }
                    // "doc:#part" (empty path with a fragment) resolves to "", leaving just the
                    // fragment as href; without ResolveDoc the result is null and the label
                    // becomes a broken span.
                    var resolved = path.Trim('/').Length == 0 && fragment.Length > 1 ? "" : _o.ResolveDoc?.Invoke(path.Trim('/'));
                    if (resolved == null) return AddSlot("<span class=\"docs-broken\">" + label + "</span>");
                    href = resolved + fragment;
                }
                // Resolved and plain targets both pass SafeUrl; on failure only the label remains.
                if (!SafeUrl(href)) return AddSlot(label);
                var rel = href.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? " rel=\"noopener\"" : "";
                return AddSlot($"<a href=\"{EscapeHtml(href)}\"{title}{rel}>{label}</a>");
            }

            string ProtectAutoLinks(string t) => AutoLinkRx().Replace(t, ProtectAutoLink);

            // Inside a link label an autolink is plain escaped text.
            string ProtectAutoLink(Match m) =>
                AddSlot(inLink
                    ? EscapeHtml(m.Groups[1].Value)
                    : $"<a href=\"{EscapeHtml(m.Groups[1].Value)}\" rel=\"noopener\">{EscapeHtml(m.Groups[1].Value)}</a>");

            string ProtectBareUrls(string t) => BareUrlRx().Replace(t, ProtectBareUrl);

            // The text was escaped before this step, so the match is inserted as it stands; the
            // regex stops at escaped entities and leaves trailing punctuation outside the link.
            string ProtectBareUrl(Match m) => AddSlot($"<a href=\"{m.Value}\" rel=\"noopener\">{m.Value}</a>");

            // Order matters: escapes first so that \` or \[ cannot open code or links; code spans
            // before links so brackets in code stay literal; images before links because ![a](b)
            // also contains [a](b).
            var html = Timed(text, ProtectEscapes);
            html = Timed(html, ProtectCodeSpans);
            html = Timed(html, ProtectImages);
            html = Timed(html, ProtectLinks);
            html = Timed(html, ProtectAutoLinks);
            // With every construct already in slots, the remaining text is escaped; the markers
            // pass through because EscapeHtml does not touch them.
            html = EscapeHtml(html);
            if (!inLink) html = Timed(html, ProtectBareUrls);
            // Triple markers run before strong and strong before emphasis, so *** is not split
            // into ** plus *.
            html = Timed(html, t => TripleRx().Replace(t, "<strong><em>$2</em></strong>"));
            html = Timed(html, t => StrongRx().Replace(t, "<strong>$2</strong>"));
            html = Timed(html, t => EmRx().Replace(t, "<em>$2</em>"));
            html = Timed(html, t => DelRx().Replace(t, "<del>$1</del>"));
            // Two or more spaces, or a backslash, before a newline become <br>.
            html = HardBreakRx().Replace(html, "<br>\n");
            return ResolveSlots(html);
        }

        /// <summary>Run one inline step; on a regex timeout the text passes through unchanged.</summary>
        private static string Timed(string text, Func<string, string> step)
        {
            try
            {
                return step(text);
            }
            catch (RegexMatchTimeoutException)
            {
                return text;
            }
        }

        /// <summary>
        /// Group 1 is the run of three or more backticks or tildes; group 2 is the info string,
        /// which after backticks holds none, so "```x``` text" is a code span, not a fence.
        /// </summary>
        [GeneratedRegex(@"^(`{3,}(?!.*`)|~{3,})(.*)$")]
        private static partial Regex FenceRx();

        /// <summary>
        /// Hashes must be followed by whitespace or the end of the line, so "#tag" is not a
        /// heading.
        /// </summary>
        [GeneratedRegex(@"^(#{1,6})(?:[ \t]+(.*))?$")]
        private static partial Regex AtxRx();

        [GeneratedRegex(@"[ \t]+#+[ \t]*$|^#+[ \t]*$")]
        private static partial Regex ClosingHashesRx();

        [GeneratedRegex(@"^(?:(?:\*[ \t]*){3,}|(?:-[ \t]*){3,}|(?:_[ \t]*){3,})$")]
        private static partial Regex HrRx();

        /// <summary>
        /// Allows up to 12 leading spaces; group 3 is optional, so a bare "-" is an empty item.
        /// </summary>
        [GeneratedRegex(@"^( {0,12})([-*+]|\d{1,9}[.)])(?:[ \t]+(.*)|$)")]
        private static partial Regex ListRx();

        [GeneratedRegex(@"^\[( |x|X)\][ \t]+")]
        private static partial Regex TaskRx();

        /// <summary>
        /// Each separator cell needs at least two dashes, for example "|:--|--:|".
        /// </summary>
        [GeneratedRegex(@"^\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?$")]
        private static partial Regex TableSepRx();

        [GeneratedRegex(@"^\[!(NOTE|TIP|IMPORTANT|WARNING|CAUTION)\]$", RegexOptions.IgnoreCase)]
        private static partial Regex AlertRx();

        /// <summary>
        /// Lines that interrupt paragraphs and lazy continuation; tables and rules are not among
        /// them.
        /// </summary>
        [GeneratedRegex(@"^(?:`{3,}(?!.*`)|~{3,}|#{1,6}(?:\s|$)|>|[-*+][ \t]|\d{1,9}[.)][ \t])")]
        private static partial Regex BlockStartRx();

        [GeneratedRegex(@"\\([\\`*_{}\[\]()#+\-.!|~<>=])", RegexOptions.None, RegexBudgetMs)]
        private static partial Regex EscapeRx();

        [GeneratedRegex(@"(`+)(.+?)\1", RegexOptions.Singleline, RegexBudgetMs)]
        private static partial Regex CodeSpanRx();

        [GeneratedRegex(@"!\[([^\]\n]*)\]\(\s*([^\s)]+)(?:\s+""([^""]*)"")?\s*\)", RegexOptions.None, RegexBudgetMs)]
        private static partial Regex ImageRx();

        [GeneratedRegex(@"\[([^\]\n]+)\]\(\s*([^\s)]+)(?:\s+""([^""]*)"")?\s*\)", RegexOptions.None, RegexBudgetMs)]
        private static partial Regex LinkRx();

        [GeneratedRegex(@"<(https?://[^\s<>""\u0001\u0002]+)>", RegexOptions.None, RegexBudgetMs)]
        private static partial Regex AutoLinkRx();

        [GeneratedRegex(@"(\*\*\*|___)(?=\S)(.+?)(?<=\S)\1", RegexOptions.Singleline, RegexBudgetMs)]
        private static partial Regex TripleRx();

        [GeneratedRegex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1", RegexOptions.Singleline, RegexBudgetMs)]
        private static partial Regex StrongRx();

        /// <summary>
        /// The lookarounds reject a word character or asterisk on either side, so snake_case_name
        /// keeps its underscores.
        /// </summary>
        [GeneratedRegex(@"(?<![\w*])(\*|_)(?=\S)(.+?)(?<=\S)\1(?![\w*])", RegexOptions.Singleline, RegexBudgetMs)]
        private static partial Regex EmRx();

        [GeneratedRegex(@"~~(?=\S)(.+?)(?<=\S)~~", RegexOptions.Singleline, RegexBudgetMs)]
        private static partial Regex DelRx();

        /// <summary>
        /// Must not follow a letter, digit, slash, =, quote or slot start; the match stops at
        /// whitespace, &lt;, slot markers or an escaped entity, and a trailing punctuation mark is
        /// left out.
        /// </summary>
        [GeneratedRegex(@"(?<![\p{L}\p{N}/=""'\u0001])https?://(?:(?!&(?:lt|gt|quot|#39);)[^\s<\u0001\u0002])+(?<![.,;:!?)\]'""*_~])", RegexOptions.None, RegexBudgetMs)]
        private static partial Regex BareUrlRx();

        /// <summary>
        /// Runs without a match timeout, unlike the other inline steps.
        /// </summary>
        [GeneratedRegex(@"(?: {2,}|\\)\n")]
        private static partial Regex HardBreakRx();

        /// <summary>
        /// Matches one slot placeholder and captures its index.
        /// </summary>
        [GeneratedRegex(@"\u0001(\d+)\u0002")]
        private static partial Regex SlotRx();
    }
}
