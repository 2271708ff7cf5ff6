/*
 * Turns the visual editor's state back into the doc's Markdown, and builds the state the editor
 * reads. FromEditor walks the blocks in order: a block that still carries its raw Markdown is
 * copied as it stands, and an edited block's HTML goes through ToMarkdown. ToMarkdown parses that
 * HTML with Parse and StartTag into a tree of Node. A fresh Writer then turns the tree's top-level
 * nodes into Markdown blocks: Block picks the form for each tag, and Inline writes the text,
 * emphasis, code spans, links and images inside them. Line endings of the result follow the raw
 * blocks, so a doc saved with CRLF keeps CRLF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// The visual editor for docs: the editor's state, a lead and a run of blocks, back to the doc's Markdown.
/// A block the editor left alone comes back as the Markdown it was; an edited block is read from the HTML
/// the editor produced and written as Markdown.
/// </summary>
public static partial class DocsVisual
{
    /// <summary>
    /// The no-break space, which text, code blocks and code spans all write back as a plain space.
    /// </summary>
    private const char Nbsp = '\u00A0';

    /// <summary>The visual editor's state → the doc's Markdown.</summary>
    public static string FromEditor(JsonNode? state)
    {
        // The lead goes in first and gets no separator after it, because nearBlock is still false
        // when the first block is appended.
        var sb = new StringBuilder(Str(state?["lead"]));
        var nearBlock = false;
        var changed = false;
        // Holds the "i" of the last appended raw block. A value of -2 stands for "none yet" or for
        // an edited block, so no index i >= 0 can count as following it.
        var lastIndex = -2;
        // CRLF is used for the whole doc as soon as any raw block holds one. Otherwise LF is used,
        // which is also the choice for an empty or missing block list.
        var eol = state?["blocks"] is JsonArray eolb && eolb.OfType<JsonObject>().Any(b => Str(b["raw"]).Contains("\r\n")) ? "\r\n" : "\n";
        if (state?["blocks"] is JsonArray blocks)
            foreach (var block in blocks.OfType<JsonObject>())
            {
                string text;
                int i = -2; var touching = false;
                // A block holding raw Markdown was left alone by the editor. Any other block, with
                // raw missing or not a JSON value, is read from its html.
                if (block["raw"] is JsonValue)
                {
                    text = Str(block["raw"]);
                    i = block["i"] is JsonValue iv && iv.TryGetValue<int>(out var ii) ? ii : -2;
                    // Two raw blocks with consecutive indexes and no edited block appended between
                    // them are joined with no separator. For example, i 3 then 4 is touching,
                    // while 3 then 5 (a block deleted between) is not.
                    touching = !changed && i >= 0 && i == lastIndex + 1;
                    // Reset after a non-empty raw block, so the next raw block's touching test
                    // sees this one, and the closing trim below applies only when the final
                    // appended block is an edited one.
                    if (text.Length > 0) changed = false;
                }
                else
                {
                    var md = ToMarkdown(Str(block["html"]));
                    // A block whose HTML yields only whitespace is skipped entirely, leaving
                    // changed and lastIndex as the previous block set them.
                    if (md.Trim().Length == 0) continue;
                    // Edited Markdown ends with a blank line and takes the doc's line ending, e.g.
                    // "a\nb" with CRLF becomes "a\r\nb\r\n\r\n".
                    text = (md + "\n\n").Replace("\n", eol);
                    changed = true;
                }
                // An empty raw block adds nothing and does not move lastIndex.
                if (text.Length == 0) continue;
                // Non-adjacent blocks need a blank line between them. Text ending "x\n" gets one
                // more eol, text ending "x" gets two, and text already ending in a blank line gets
                // none.
                if (nearBlock && !touching && !EndsWithBlankLine(sb))
                    sb.Append(sb.Length > 0 && sb[^1] == '\n' ? eol : eol + eol);
                sb.Append(text);
                nearBlock = true;
                // For an edited block this stores -2.
                lastIndex = i;
            }
        // When the last appended block is an edited one, its trailing line breaks collapse to a
        // single eol, so the doc ends with exactly one. A raw last block keeps its ending as
        // written.
        if (changed) { while (sb.Length > 0 && (sb[^1] == '\n' || sb[^1] == '\r')) sb.Length--; sb.Append(eol); }
        return sb.ToString();
    }

    /// <summary>A doc → the JSON the editor scripts (in runtime/) consume.</summary>
    public static JsonObject ToJson(DocsMarkdown.EditorDoc doc) => new()
    {
        ["lead"] = doc.Lead,
        ["blocks"] = new JsonArray(doc.Blocks.Select((b, i) => (JsonNode)new JsonObject { ["raw"] = b.Raw, ["i"] = i, ["html"] = b.Html }).ToArray())
    };

    /// <summary>
    /// A missing node, or a value that is not a string, reads as "".
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Only the last 64 characters (or all of them, if there are fewer) are matched against
    /// BlankEndRx.
    /// </summary>
    private static bool EndsWithBlankLine(StringBuilder sb)
    {
        // The text MAY end with whitespace — but only spaces and tabs come after the blank line itself.
        return BlankEndRx().IsMatch(sb.ToString(Math.Max(0, sb.Length - 64), Math.Min(64, sb.Length)));
    }
    /// <summary>
    /// Elements that never hold content. Parse adds them to the tree but never makes them the
    /// current parent, so text after a &lt;br&gt; or &lt;img&gt; goes to the enclosing element.
    /// </summary>
    private static readonly HashSet<string> Void = new(StringComparer.Ordinal)
        { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr" };

    /// <summary>
    /// One node of the parsed tree. It is an element when Tag is set, a text node when Tag is null
    /// (its content is in Text), and the tree's top when Tag is "#root".
    /// </summary>
    internal sealed class Node
    {
        public string? Tag;
        public string Text = "";
        /// <summary>
        /// Keys are stored lowercased by StartTag and compared without case, so Has("Checked") and
        /// Has("checked") agree.
        /// </summary>
        public readonly Dictionary<string, string> Attr = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<Node> Kids = new();
        public Node? Parent;

        public string GetAttribute(string name) => Attr.TryGetValue(name, out var v) ? v : "";
        public bool Has(string name) => Attr.ContainsKey(name);
        /// <summary>
        /// Matches a whole class token: "docs-task" is found in "item docs-task" but not in
        /// "docs-tasks".
        /// </summary>
        public bool HasClass(string c) => GetAttribute("class").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(c);
        public string? ClassStarting(string prefix)
        {
            // Returns what follows the prefix in the first matching class, e.g. prefix "language-"
            // and class "x language-cs" give "cs". Returns null when no class matches.
            var c = GetAttribute("class").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(c => c.StartsWith(prefix, StringComparison.Ordinal));
            return c is null ? null : c[prefix.Length..];
        }
        /// <summary>
        /// Child elements only; text nodes are skipped.
        /// </summary>
        public IEnumerable<Node> Elements => Kids.Where(k => k.Tag is not null);
        /// <summary>
        /// Depth-first search among the descendants, in document order. The node itself is never
        /// tested, and null comes back when nothing matches.
        /// </summary>
        public Node? First(string tag) => Kids.Select(k => k.Tag == tag ? k : k.First(tag)).FirstOrDefault(k => k is not null);
    }

    /// <summary>
    /// These elements are dropped together with everything up to their closing tag, so neither
    /// their text nor their children reach the tree.
    /// </summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.Ordinal)
        { "script", "style", "template", "noscript", "iframe", "object", "svg", "math", "button", "select", "textarea" };

    /// <summary>What a browser would read: tags and attributes; comments, doctype and declarations
    /// go; &lt;script&gt;, &lt;style&gt; and the rest that never run are dropped with their contents.
    /// Attribute values and entities are decoded — this tree is text, and every consumer escapes
    /// again on output. Malformed tags stay text: &lt; without a name after it is never a tag.</summary>
    internal static Node Parse(string html)
    {
        // cur is the element new nodes are added to. It moves down on an opening tag and up on a
        // closing one.
        var root = new Node { Tag = "#root" };
        var cur = root;
        var i = 0;
        var text = new StringBuilder();
        // Decodes the pending text and merges it into a preceding text node, so "a<!--c-->b" gives
        // one text node "ab" rather than two.
        void FlushText()
        {
            if (text.Length == 0) return;
            var t = WebUtility.HtmlDecode(text.ToString());
            text.Clear();
            if (cur.Kids.Count > 0 && cur.Kids[^1].Tag is null) cur.Kids[^1].Text += t;
            else cur.Kids.Add(new Node { Text = t, Parent = cur });
        }

        while (i < html.Length)
        {
            var ch = html[i];
            if (ch == '<' && i + 1 < html.Length)
            {
                var n2 = html[i + 1];
                // A comment is skipped up to "-->". One that never closes swallows the rest of the
                // input.
                if (html.AsSpan(i).StartsWith("<!--")) { FlushText(); var j = html.IndexOf("-->", i + 4, StringComparison.Ordinal); i = j < 0 ? html.Length : j + 3; continue; }
                // A doctype, any other <! declaration, or a <? instruction is skipped up to the
                // next '>'.
                if (n2 == '!' || n2 == '?') { FlushText(); var j = html.IndexOf('>', i); i = j < 0 ? html.Length : j + 1; continue; }
                // A closing tag needs a letter right after "</". Input such as "</ " or "</1"
                // falls through and stays text.
                if (n2 == '/' && i + 2 < html.Length && char.IsAsciiLetter(html[i + 2]))
                {
                    FlushText();
                    var j = html.IndexOf('>', i);
                    var tag = html[(i + 2)..(j < 0 ? html.Length : j)].Trim().ToLowerInvariant();
                    i = j < 0 ? html.Length : j + 1;
                    // The nearest open element of that name is closed along with everything opened
                    // inside it. In "<b><i>x</b>y", the </b> closes both i and b, and "y" goes to
                    // b's parent. A closing tag with no open match is ignored.
                    for (var n = cur; n is not null; n = n.Parent)
                        if (n.Tag == tag) { cur = n.Parent ?? root; break; }
                    continue;
                }
                if (char.IsAsciiLetter(n2))
                {
                    FlushText();
                    var (el, after, selfClosed) = StartTag(html, i);
                    i = after;
                    if (Dropped.Contains(el.Tag!))
                    {
                        if (!selfClosed)
                        {
                            // The search ignores case and then continues to the following '>'.
                            // With no such closing tag, the rest of the input is dropped.
                            var found = html.IndexOf("</" + el.Tag, i, StringComparison.OrdinalIgnoreCase);
                            var end = found < 0 ? -1 : html.IndexOf('>', found);
                            i = end < 0 ? html.Length : end + 1;
                        }
                        continue;
                    }
                    el.Parent = cur; cur.Kids.Add(el);
                    // A void or self-closed element stays childless. Any other element receives
                    // what follows until its closing tag or the end of input.
                    if (!selfClosed && !Void.Contains(el.Tag!)) cur = el;
                    continue;
                }
            }
            // Any other character is text. That includes a '<' not followed by a letter, '!', '?'
            // or "/letter", and a '<' at the very end.
            text.Append(ch); i++;
        }
        // Elements still open at the end are left open; their content is already in the tree.
        FlushText();
        return root;
    }

    /// <summary>
    /// Reads the start tag at i. The name is the run of letters, digits and hyphens after '&lt;',
    /// lowercased. The returned index is just past the closing '&gt;' or "/&gt;", or the end of
    /// input.
    /// </summary>
    private static (Node node, int after, bool selfClosed) StartTag(string html, int i)
    {
        var n = i + 1;
        while (n < html.Length && (char.IsAsciiLetterOrDigit(html[n]) || html[n] == '-')) n++;
        var node = new Node { Tag = html[(i + 1)..n].ToLowerInvariant() };
        var selfClosed = false;
        while (n < html.Length)
        {
            var c = html[n];
            if (c == '>') { n++; break; }
            if (c == '/' && n + 1 < html.Length && html[n + 1] == '>') { selfClosed = true; n += 2; break; }
            // Whitespace, and any '/' not followed by '>', is skipped between attributes.
            if (char.IsWhiteSpace(c) || c == '/') { n++; continue; }
            var a0 = n;
            while (n < html.Length && !char.IsWhiteSpace(html[n]) && html[n] is not ('/' or '=' or '>')) n++;
            var name = html[a0..n].ToLowerInvariant();
            var value = "";
            while (n < html.Length && char.IsWhiteSpace(html[n])) n++;
            if (n < html.Length && html[n] == '=')
            {
                n++;
                while (n < html.Length && char.IsWhiteSpace(html[n])) n++;
                if (n < html.Length && (html[n] == '"' || html[n] == '\''))
                {
                    // A quoted value runs to the matching quote; an unmatched quote takes the rest
                    // of the input.
                    var q = html[n]; var e = html.IndexOf(q, n + 1); if (e < 0) e = html.Length;
                    value = html[(n + 1)..e]; n = Math.Min(html.Length, e + 1);
                }
                else { var v0 = n; while (n < html.Length && !char.IsWhiteSpace(html[n]) && html[n] != '>') n++; value = html[v0..n]; }
            }
            // A bare attribute such as "checked" is stored with "" as its value. A value with no
            // name is dropped, and a repeated name keeps its last value.
            if (name.Length > 0) node.Attr[name] = WebUtility.HtmlDecode(value);
        }
        return (node, n, selfClosed);
    }

    /// <summary>
    /// Tags written as Markdown blocks of their own; every other tag counts as inline.
    /// </summary>
    private static readonly HashSet<string> BlockTags = new(StringComparer.Ordinal)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li",
        "pre", "blockquote", "table", "hr", "section", "article", "header", "footer", "aside",
        "nav", "main", "figure", "figcaption", "details", "summary", "dl", "dt", "dd", "address", "center"
    };

    private static bool IsBlock(Node n) => n.Tag is not null && BlockTags.Contains(n.Tag);

    /// <summary>
    /// The alert kinds a callout can take, written as "[!NOTE]"-style markers.
    /// </summary>
    private static readonly string[] AlertKinds = { "note", "tip", "important", "warning", "caution" };

    /// <summary>A zero-width space; never part of the text that is written back.</summary>
    private static readonly string Zwsp = '\u200B'.ToString();

    /// <summary>
    /// The HTML the runtime's visual editor produced, back to Markdown: one Markdown block per
    /// block of the HTML, separated by a blank line.
    /// </summary>
    public static string ToMarkdown(string html) => string.Join("\n\n", new Writer().Blocks(Parse(html ?? "").Kids));

    /// <summary>
    /// True when the text ends with a line feed, optional spaces or tabs, an optional carriage
    /// return and another line feed, then only spaces or tabs.
    /// </summary>
    [GeneratedRegex(@"\n[ \t]*\r?\n[ \t]*$")]
    private static partial Regex BlankEndRx();

    /// <summary>An ordered list marker at the start of a line.</summary>
    [GeneratedRegex(@"^(\d{1,9})[.)](?:[ \t]|$)")]
    private static partial Regex OrderedStartRx();
    /// <summary>
    /// Runs of two or more spaces or tabs, which OneLine collapses to one space.
    /// </summary>
    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex SpacesRx();
    /// <summary>
    /// A whole "&lt;http…&gt;" autolink whose address holds no whitespace, '&lt;', '&gt;' or '"'.
    /// </summary>
    [GeneratedRegex(@"^<(https?://[^\s<>""]+)>$")]
    private static partial Regex AutoLinkRx();

    /// <summary>
    /// Walks the parsed tree and writes it as Markdown. Blocks and Block return whole blocks, and
    /// Inline returns the text within one, escaping every text node on the way.
    /// </summary>
    private sealed class Writer
    {
        /// <summary>
        /// Characters a backslash can escape in Markdown. KeepBackslashes doubles a backslash that
        /// stands before one of them.
        /// </summary>
        private const string Escapable = "\\`*_{}[]()#+-.!|~<>";

        /// <summary>
        /// Consecutive inline nodes between block elements form one paragraph. For example,
        /// "a&lt;b&gt;b&lt;/b&gt;&lt;p&gt;c&lt;/p&gt;d" gives "a**b**", "c" and "d". A run that
        /// writes to nothing adds no block.
        /// </summary>
        public List<string> Blocks(IEnumerable<Node> nodes)
        {
            var all = new List<string>();
            var run = new List<Node>();
            void Flush() { if (run.Count == 0) return; var p = Paragraph(run); if (p.Length > 0) all.Add(p); run.Clear(); }
            foreach (var n in nodes)
            {
                if (IsBlock(n)) { Flush(); all.AddRange(Block(n)); }
                else run.Add(n);
            }
            Flush();
            return all;
        }

        private IEnumerable<string> Block(Node n)
        {
            switch (n.Tag)
            {
                // A heading is written on one line, with its level taken from the tag: <h3> gives
                // "### ". An empty heading is dropped, and a final '#' is escaped so it is not
                // read as a closing sequence.
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    { var t = OneLine(Inline(n.Kids, true)); if (t.Length == 0) return Array.Empty<string>(); if (t.EndsWith('#')) t = t[..^1] + "\\#"; return new[] { new string('#', n.Tag[1] - '0') + " " + t }; }
                case "p":
                    {
                        // The title the renderer gives a callout is its chrome, not a paragraph of the
                        // document.
                        if (n.HasClass("docs-callout-title")) return Array.Empty<string>();
                        var p = Paragraph(n.Kids);
                        return p.Length == 0 ? Array.Empty<string>() : new[] { p };
                    }
                case "hr":
                    return new[] { "---" };
                case "pre":
                    // The language comes from the wrapping element's data-lang when it has one;
                    // otherwise Code falls back to the <pre> and <code> themselves.
                    return new[] { Code(n, n.Parent?.GetAttribute("data-lang")) };
                case "blockquote":
                    // A plain quote's inner blocks are converted first, then each line is
                    // prefixed.
                    return Quoted(Blocks(n.Kids), null);
                case "ul" or "ol":
                    return List(n);
                case "table":
                    {
                        var table = Table(n);
                        return table is null ? Array.Empty<string>() : new[] { table };
                    }
                case "div":
                    {
                        // The header the renderer gives a fenced block — the chrome around the code, not
                        // part of it.
                        if (n.HasClass("docs-code-head")) return Array.Empty<string>();
                        // A callout names its kind in data-kind or in a docs-callout-* class; an unknown
                        // kind comes back as a note.
                        if (n.HasClass("docs-callout") || n.Has("data-kind"))
                        {
                            var kind = n.GetAttribute("data-kind").ToLowerInvariant();
                            // A data-kind outside AlertKinds falls back to a docs-callout-<kind>
                            // class. For example, class "docs-callout docs-callout-tip" gives
                            // "tip", because "docs-callout" alone lacks the trailing hyphen.
                            if (!AlertKinds.Contains(kind)) { var fromClass = n.ClassStarting("docs-callout-"); kind = fromClass is not null && AlertKinds.Contains(fromClass) ? fromClass : "note"; }
                            return Quoted(Blocks(n.Kids), kind);
                        }
                        if (n.HasClass("docs-code"))
                        {
                            // The <pre> may sit at any depth inside the wrapper. A wrapper with no
                            // <pre> falls through to the generic handling below.
                            var code = n.First("pre");
                            if (code is not null) return new[] { Code(code, n.GetAttribute("data-lang")) };
                        }
                        // A wrapper with block children is unpacked, and its blocks are written at
                        // this level.
                        if (n.Kids.Any(IsBlock)) return Blocks(n.Kids);
                        // A wrapper holding only inline content is a paragraph of its own.
                        var own = Paragraph(n.Kids);
                        return own.Length > 0 ? new[] { own } : new List<string>();
                    }
                default:
                    // Any other block tag (section, figure, an li outside a list and so on) is
                    // unpacked the same way as a div.
                    if (n.Kids.Any(IsBlock)) return Blocks(n.Kids);
                    {
                        var own = Paragraph(n.Kids);
                        return own.Length > 0 ? new[] { own } : new List<string>();
                    }
            }
        }

        /// <summary>A run of Markdown blocks as a quote, behind an alert marker where there is one —
        /// GitHub's, whose five words a standard viewer renders as a callout as well. An empty quote
        /// without an alert is dropped.</summary>
        private static IEnumerable<string> Quoted(List<string> blocks, string? alert)
        {
            // Blocks "a" and "b" with alert "tip" give the lines "> [!TIP]", "> a", ">" and "> b".
            // Empty lines take a bare ">" with no trailing space.
            var inner = string.Join("\n\n", blocks);
            var lines = new List<string>();
            if (alert is not null) lines.Add("> [!" + alert.ToUpperInvariant() + "]");
            else if (inner.Trim().Length == 0) return Array.Empty<string>();
            // An alert with no content is written as its marker line alone.
            if (inner.Length > 0)
                lines.AddRange(inner.Split('\n').Select(l => l.Length == 0 ? ">" : "> " + l));
            return new[] { string.Join("\n", lines) };
        }

        /// <summary>Inline content as one paragraph: each line trimmed and escaped where it would
        /// start a block, empty lines dropped, and no hard break left at the end.</summary>
        private string Paragraph(IEnumerable<Node> nodes)
        {
            // Inline is called with line breaks kept, so a <br> arrives as a backslash and
            // newline. Each resulting line is trimmed before EscapeLineStart checks its first
            // character.
            var lines = Inline(nodes).Split('\n').Select(l => EscapeLineStart(l.Trim(' ', '\t'))).ToList();
            // Blank lines would end the paragraph, so they are removed. A final lone backslash (a
            // hard break with nothing after it) is then stripped, e.g. "see\" becomes "see", while
            // text ending in two backslashes is kept.
            var f = string.Join("\n", lines.Where(l => l.Length > 0)).Trim();
            while (f.EndsWith('\\') && !f.EndsWith("\\\\", StringComparison.Ordinal)) f = f[..^1].TrimEnd();
            return f;
        }

        /// <summary>
        /// Adds a backslash to a line start that would otherwise open a heading, setext underline,
        /// quote, table row or bullet. For an ordered marker the backslash goes before the dot or
        /// parenthesis, e.g. "12. apples" becomes "12\. apples".
        /// </summary>
        private static string EscapeLineStart(string line) =>
            line.Length == 0 ? line :
            line[0] is '#' or '=' or '>' or '|' ? @"\" + line :
            line[0] is '+' or '-' ? @"\" + line :
            OrderedStartRx().Match(line).Success ? OrderedStartRx().Match(line).Groups[1].Value + @"\" + line[OrderedStartRx().Match(line).Groups[1].Length..] :
            line;

        /// <summary>
        /// Hard breaks and line breaks become spaces, and whitespace runs collapse, so "a", a hard
        /// break, then "b  c" gives "a b c".
        /// </summary>
        private static string OneLine(string s) => SpacesRx().Replace(s.Replace("\\\n", " ").Replace('\n', ' '), " ").Trim();

        /// <summary>The code block the renderer wrote: its text back out, lines and blank lines intact,
        /// fenced with the language the block carries. The highlight's own markup comes back as plain
        /// text (<see cref="PlainText"/> takes every element's text).</summary>
        private string Code(Node pre, string? lang)
        {
            var code = pre.First("code");
            // Precedence: the wrapper's language first, then the <code>'s language- class, then
            // the <pre>'s data-lang.
            var l = (lang ?? "").Trim();
            // Without a language from the wrapper, the <code>'s language- class or the <pre>'s
            // data-lang names it.
            if (l.Length == 0) l = code?.ClassStarting("language-") ?? pre.GetAttribute("data-lang");
            // Only letters, digits, '#', '+', '-' and '.' survive, lowercased, e.g. " C# " gives
            // "c#". An empty result gives a bare fence.
            l = new string(l.Where(c => char.IsAsciiLetterOrDigit(c) || c is '#' or '+' or '-' or '.').ToArray()).ToLowerInvariant();

            var sb = new StringBuilder();
            PlainText(code ?? pre, sb);
            // Windows line endings, no-break spaces and zero-width spaces are not the code's, and none
            // of them fits in a fence.
            var raw = sb.ToString().Replace("\r\n", "\n").Replace(Nbsp, ' ').Replace(Zwsp, "");
            // One final line break is dropped because the closing fence supplies it; any further
            // blank lines at the end stay.
            if (raw.EndsWith('\n')) raw = raw[..^1];
            // The fence must be longer than any run of backticks the text opens a line with, or that run
            // closes it; a backtick inside a line is not a problem.
            var longest = 0;
            // Lines "x" and "  ````y" give longest 4 and a fence of five backticks. With no line
            // starting with backticks, the fence is three.
            foreach (var line in raw.Split('\n'))
            {
                var t = line.TrimStart();
                var run = 0;
                while (run < t.Length && t[run] == '`') run++;
                longest = Math.Max(longest, run);
            }
            var fence = new string('`', Math.Max(3, longest + 1));
            return fence + l + "\n" + raw + "\n" + fence;
        }

        /// <summary>
        /// Collects the text under n with no escaping. A &lt;br&gt; becomes a line break, and each
        /// block element starts and ends on a line of its own, e.g.
        /// "&lt;div&gt;a&lt;/div&gt;&lt;div&gt;b&lt;/div&gt;" gives "a\nb\n".
        /// </summary>
        private static void PlainText(Node n, StringBuilder sb)
        {
            foreach (var k in n.Kids)
            {
                if (k.Tag is null) sb.Append(k.Text);
                else if (k.Tag == "br") sb.Append('\n');
                else if (IsBlock(k)) { if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n'); PlainText(k, sb); if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n'); }
                else PlainText(k, sb);
            }
        }

        private IEnumerable<string> List(Node list)
        {
            var ordered = list.Tag == "ol";
            // <ol start="4"> numbers from 4; a missing, unparsable or negative start numbers from 1.
            var next = ordered && int.TryParse(list.GetAttribute("start"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var st) && st >= 0 ? st : 1;

            // Item bodies, in order; a nested list standing beside the items belongs to the item before
            // it, and any other content outside an item is an item of its own.
            var items = new List<List<Node>>();
            // One flag per item, read below by its position: an <li> of class docs-task is a
            // task, an item made of content outside an <li> never is.
            var tasks = new List<bool>();
            // A nested list with no item before it, or any non-whitespace text or element outside
            // an <li>, becomes an item of its own. Whitespace-only text between items is skipped.
            foreach (var k in list.Kids)
                if (k.Tag == "li") { items.Add(new List<Node>(k.Kids)); tasks.Add(k.HasClass("docs-task")); }
                else if (k.Tag is "ul" or "ol" && items.Count > 0) items[^1].Add(k);
                else if (k.Tag is not null || k.Text.Trim().Length > 0)
                { items.Add(new List<Node> { k }); tasks.Add(false); }
            var parsed = new List<(string marker, string box, List<string> blocks, bool loose)>();
            var idx = 0;
            foreach (var item in items)
            {
                var kids = item;
                var box = "";
                var first = kids.FirstOrDefault(k => k.Tag is not null || k.Text.Trim().Length > 0);
                // A checkbox as the item's first content becomes the task marker: "[x] " when it
                // has a checked attribute, whatever its value, and "[ ] " otherwise. The checkbox
                // is removed, and the text after it loses its leading whitespace.
                if (first is not null && first.Tag == "input" && first.GetAttribute("type").Equals("checkbox", StringComparison.OrdinalIgnoreCase))
                {
                    box = first.Has("checked") ? "[x] " : "[ ] ";
                    kids = kids.Where(k => k != first).ToList();
                    var firstText = kids.FirstOrDefault(); if (firstText is not null && firstText.Tag is null) firstText.Text = firstText.Text.TrimStart();
                }
                else if (idx < tasks.Count && tasks[idx]) box = "[ ] ";
                idx++;
                var firstContent = kids.FirstOrDefault(k => k.Tag is not null || k.Text.Trim().Length > 0);
                // An item whose first content is a <p> is loose, and that makes the whole list
                // loose below.
                var loose = firstContent is not null && firstContent.Tag == "p";
                // head is the inline content before the first block child and becomes the item's
                // opening paragraph; tail is everything from that block on.
                var head = kids.TakeWhile(k => !IsBlock(k)).ToList();
                var tail = kids.Skip(head.Count).ToList();
                // A loose item whose opening paragraph sits in its own <p> opens with that paragraph.
                var content = new List<string>();
                var p = Paragraph(head);
                // For "<li><p>a</p><p>b</p></li>" head is empty, so "a" is taken from the first
                // <p> and only "b" is left in tail.
                if (loose && p.Length == 0 && tail.FirstOrDefault() is { Tag: "p" } q) { p = Paragraph(q.Kids); tail = tail.Skip(1).ToList(); }
                content.Add(p);
                content.AddRange(Blocks(tail));
                // Ordered markers count up from the start number, so start 9 gives "9." then
                // "10.". Bullets are always "-".
                var marker = ordered ? next++ + "." : "-";
                parsed.Add((marker, box, content, loose));
            }

            // A list is loose whenever any of its items is (CommonMark).
            var anyLoose = parsed.Any(w => w.loose);
            var sb = new StringBuilder();
            foreach (var (marker, box, blocks, _) in parsed)
            {
                // Items are separated by a blank line in a loose list and by a line break in a
                // tight one.
                if (sb.Length > 0) sb.Append(anyLoose ? "\n\n" : "\n");
                // Continuation lines are indented to the item's content column: two spaces after
                // "-", four after "10.".
                var indent = new string(' ', marker.Length + 1);
                // The opening block is kept even when empty, so the marker line always exists;
                // later empty blocks are dropped.
                var lines = string.Join(anyLoose ? "\n\n" : "\n", blocks.Where((b, k) => k == 0 || b.Length > 0)).Split('\n');
                sb.Append(marker).Append(' ').Append(box).Append(lines[0]);
                // Blank lines stay empty rather than carrying the indent.
                foreach (var x in lines.Skip(1)) sb.Append('\n').Append(x.Length == 0 ? "" : indent + x);
            }
            // A list whose items all write to nothing is dropped.
            var all = sb.ToString().TrimEnd();
            return all.Length == 0 ? Array.Empty<string>() : new[] { all };
        }

        /// <summary>
        /// Writes a pipe table with the first row as its header. Returns null when there is no row
        /// or no cell.
        /// </summary>
        private string? Table(Node table)
        {
            var rows = new List<Node>();
            // Rows come from the table itself and its thead, tbody and tfoot, in document order.
            // Rows of a table nested inside a cell are not reached.
            void Collect(Node n) { foreach (var c in n.Elements) if (c.Tag == "tr") rows.Add(c); else if (c.Tag is "thead" or "tbody" or "tfoot") Collect(c); }
            Collect(table);
            if (rows.Count == 0) return null;
            var grid = rows.Select(r => r.Elements.Where(c => c.Tag is "td" or "th").ToList()).ToList();
            // The widest row sets the column count, and shorter rows are padded with empty cells:
            // rows of 2 and 3 cells both write 3.
            var cols = grid.Max(c => c.Count);
            string? Cell(Node c) {
                // A cell is written on one line with '|' escaped. An empty cell writes a single
                // space, so the row keeps its shape.
                var t = OneLine(Inline(c.Kids, true)).Replace("|", "\\|"); return t.Length > 0 ? t : " "; }
            if (cols == 0) return null;
            var sb = new StringBuilder();
            for (var r = 0; r < grid.Count; r++)
            {
                sb.Append('|');
                for (var c = 0; c < cols; c++) sb.Append(' ').Append(c < grid[r].Count ? Cell(grid[r][c]) : " ").Append(" |");
                sb.Append('\n');
                // The delimiter row follows the first row, and its alignment is read from that
                // row's cells. A column the first row lacks gets "---".
                if (r == 0)
                {
                    sb.Append('|');
                    for (var c = 0; c < cols; c++) sb.Append(' ').Append(TableAlignmentMarker(c < grid[0].Count ? grid[0][c] : null)).Append(" |");
                    sb.Append('\n');
                }
            }
            return sb.ToString().TrimEnd('\n');
        }

        internal static string TableAlignmentMarker(Node? c)
        {
            // Spaces are removed first, so "text-align: Center" matches too. The style is tested
            // together with the align attribute, center before right before left.
            var style = (c?.GetAttribute("style") ?? "").Replace(" ", "").ToLowerInvariant();
            var align = c?.GetAttribute("align").ToLowerInvariant() ?? "";
            if (style.Contains("text-align:center") || align == "center") return ":---:";
            if (style.Contains("text-align:right") || align == "right") return "---:";
            if (style.Contains("text-align:left") || align == "left") return ":---";
            return "---";
        }

        /// <summary>
        /// inLine is set for content that must stay on one line (headings, table cells, link text).
        /// There a &lt;br&gt; writes a space; elsewhere it writes a hard break of backslash and
        /// newline.
        /// </summary>
        private string Inline(IEnumerable<Node> nodes, bool inLine = false)
        {
            var sb = new StringBuilder();
            IList<Node> list = nodes as IList<Node> ?? nodes.ToList();
            for (var n = 0; n < list.Count; n++)
            {
                var k = list[n];
                switch (k.Tag)
                {
                    case null:
                        // Text is escaped here, once; the markers added by the cases below are not
                        // escaped.
                        sb.Append(Escape(k.Text.Replace(Nbsp, ' ').Replace(Zwsp, "")));
                        break;
                    case "br":
                        sb.Append(inLine ? " " : "\\\n");
                        break;
                    case "strong" or "b":
                        sb.Append(Wrap("**", Inline(k.Kids, inLine)));
                        break;
                    case "em" or "i":
                        {
                            var text = Inline(k.Kids, inLine);
                            // An underscore run touching a letter or digit on its outer side would not be
                            // read as emphasis, so there the text goes without it.
                            var next = list.Skip(n + 1).FirstOrDefault();
                            var nextText = (next is not null && next.Tag is null) ? next.Text.Replace(Nbsp, ' ') : "";
                            // "foo<em>bar</em>" has 'o' before the emphasis and gives "foobar"
                            // with no markers, while "foo <em>bar</em>" gives "foo _bar_". On the
                            // right, only a following text node is checked.
                            var hazard = (text.Length > 0 && !char.IsWhiteSpace(text[0]) && sb.Length > 0 && char.IsLetterOrDigit(sb[^1])) ||
                                         (text.Length > 0 && !char.IsWhiteSpace(text[^1]) && nextText.Length > 0 && char.IsLetterOrDigit(nextText[0]));
                            sb.Append(hazard ? text : Wrap("_", text));
                            break;
                        }
                    case "strike" or "del" or "s":
                        sb.Append(Wrap("~~", Inline(k.Kids, inLine)));
                        break;
                    case "code":
                        sb.Append(CodeSpan(k));
                        break;
                    case "a":
                        {
                            var a = Link(k, inLine);
                            // A link right after an unescaped "!" would read as an image, so the "!"
                            // gets a backslash.
                            if (a.StartsWith('[') && sb.Length > 0 && sb[^1] == '!')
                            {
                                // Counts the backslashes just before the '!'. An even count means
                                // the '!' is unescaped and gets a backslash, so "!" then "[a](b)"
                                // writes "\![a](b)"; an odd count means it is already escaped.
                                int b = 0; while (b + 2 <= sb.Length && sb[^(b + 2)] == '\\') b++;
                                if (b % 2 == 0) sb.Insert(sb.Length - 1, '\\');
                            }
                            sb.Append(a);
                            break;
                        }
                    case "img":
                        sb.Append(Image(k));
                        break;
                    case "input":
                        break; // the task marker the list item keeps as text
                    default:
                        // A code header or callout title is chrome, not text; any other element gives
                        // its content, and a block of it stands on lines of its own.
                        if (k.HasClass("docs-code-head") || k.HasClass("docs-callout-title")) break;
                        {
                            var t = Inline(k.Kids, inLine);
                            // With line breaks kept, a non-empty block element's text goes on
                            // lines of its own.
                            if (IsBlock(k) && !inLine && t.Length > 0) { if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n'); sb.Append(t).Append('\n'); }
                            else sb.Append(t);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Puts a pair of markers around a run, leaving its outer spaces and line breaks
        /// outside; a hard-break backslash at the end of the run stays outside as well.</summary>
        private static string Wrap(string marker, string inner)
        {
            // "bold" ending in a hard break gives "**bold**" followed by the break, and " x "
            // gives " **x** ". An inner of only spaces or line breaks comes back unwrapped.
            var core = inner.Trim(' ', '\n');
            if (core.Length == 0) return inner;
            var lead = inner[..inner.IndexOf(core, StringComparison.Ordinal)];
            var trail = inner[(lead.Length + core.Length)..];
            var slashes = 0;
            while (slashes < core.Length && core[core.Length - 1 - slashes] == '\\') slashes++;
            // An odd count means the last backslash is unescaped, which makes it a hard break when
            // a line break follows.
            if (slashes % 2 == 1 && trail.StartsWith('\n'))
            {
                core = core[..^1].TrimEnd(' ');
                trail = "\\" + trail;
                if (core.Length == 0) return lead + trail;
            }
            return lead + marker + core + marker + trail;
        }

        /// <summary>`code` goes back as a single-line code span made of its text (<see cref="PlainText"/>
        /// takes the text of every element). Where the text holds a backtick the span is opened and closed
        /// with more of them than its longest run, with a space inside each end.</summary>
        private static string CodeSpan(Node n)
        {
            var inner = new StringBuilder();
            PlainText(n, inner);
            // Line breaks become spaces, since a code span is a single line.
            var t = inner.ToString().Replace('\n', ' ').Replace(Nbsp, ' ').Replace(Zwsp, "");
            // An empty or blank span is returned as that text, with no backticks.
            if (t.Trim().Length == 0) return t;

            // Backslashes stay single: a code span reads them back as written.
            var run = 0; var longest = 0;
            foreach (var c in t) { run = c == '`' ? run + 1 : 0; longest = Math.Max(longest, run); }
            // "a`b" has a longest run of 1, so it becomes "`` a`b ``", while "x" becomes "`x`".
            var backticks = new string('`', longest + 1);
            return longest > 0 ? backticks + " " + t + " " + backticks : backticks + t + backticks;
        }

        /// <summary>
        /// For example "a\*" becomes "a\\*". A backslash before a letter, or at the end, stays
        /// single.
        /// </summary>
        private static string KeepBackslashes(string t)
        {
            if (!t.Contains('\\')) return t;
            var sb = new StringBuilder(t.Length + 4);
            for (var i = 0; i < t.Length; i++)
            {
                sb.Append(t[i]);
                if (t[i] == '\\' && i + 1 < t.Length && Escapable.Contains(t[i + 1])) sb.Append('\\');
            }
            return sb.ToString();
        }

        private string Link(Node a, bool inLine)
        {
            var href = a.GetAttribute("href").Trim();
            // The link text is one line. An empty href, or one SafeUrl rejects that is not a doc:
            // link, leaves only this text.
            var text = OneLine(Inline(a.Kids, true));
            // A doc: link points at another page of the docs and is kept as written.
            var page = href.StartsWith("doc:", StringComparison.OrdinalIgnoreCase);
            if (href.Length == 0 || !page && !DocsMarkdown.SafeUrl(href)) return text;
            var title = a.GetAttribute("title").Replace("\"", "").Replace('\n', ' ');
            // The anchor's plain visible text, compared with the href to choose the autolink form.
            var shown = WebUtility.HtmlDecode(PlainOf(a)).Trim();

            // A bare http(s) link is the source of CommonMark's own autolink
            if (!page && title.Length == 0 && shown == href && AutoLinkRx().IsMatch("<" + href + ">") && href.IndexOfAny(MarkupChars) < 0)
                return "<" + href + ">";
            // Empty text falls back to the escaped address, so the link stays visible.
            if (text.Length == 0) text = Escape(href);
            return "[" + text + "](" + Address(href) + (title.Length > 0 ? " \"" + title + "\"" : "") + ")";
        }

        private static string Image(Node img)
        {
            // An image with no src, or one SafeUrl rejects, writes nothing. Brackets are removed
            // from the alt text and double quotes from the title, so neither can close its part
            // early.
            var src = img.GetAttribute("src").Trim();
            var alt = img.GetAttribute("alt").Replace("]", "").Replace("[", "").Replace('\n', ' ');
            if (src.Length == 0 || !DocsMarkdown.SafeUrl(src)) return "";
            var title = img.GetAttribute("title").Replace("\"", "").Replace('\n', ' ');
            return "![" + KeepBackslashes(alt) + "](" + Address(src) + (title.Length > 0 ? " \"" + title + "\"" : "") + ")";
        }

        // A destination Markdown was parsed from holds no raw spaces or closing parentheses, and a saved
        // one that does must not run together or close the link early.
        private static string Address(string url) => KeepBackslashes(url.Replace(" ", "%20").Replace(")", "%29"));

        /// <summary>
        /// The unescaped text of a node, gathered by PlainText.
        /// </summary>
        private static string PlainOf(Node n) { var sb = new StringBuilder(); PlainText(n, sb); return sb.ToString(); }

        /// <summary>
        /// Characters whose presence in an address keeps a link out of the autolink form.
        /// </summary>
        private static readonly char[] MarkupChars = { '[', ']', '(', ')', '`', '\\', '!' };

        /// <summary>
        /// Neighbours are looked at only within the same text node, with a space assumed at its
        /// edges. '*', '`', '[', ']' and '\' are always escaped. '_' is escaped unless it sits
        /// between letters or digits, so "snake_case" stays as is. '~' is escaped only beside
        /// another '~', so "~~" becomes "\~\~". '&lt;' is escaped only before "http".
        /// </summary>
        private static string Escape(string t)
        {
            var sb = new StringBuilder(t.Length + 8);
            for (var i = 0; i < t.Length; i++)
            {
                var c = t[i];
                var prev = i > 0 ? t[i - 1] : ' ';
                var next = i + 1 < t.Length ? t[i + 1] : ' ';
                switch (c)
                {
                    case '*' or '`' or '[' or ']' or '\\':
                        sb.Append('\\').Append(c);
                        break;
                    case '_':
                        // Only an underscore between two letters or digits cannot open or close emphasis
                        sb.Append((char.IsLetterOrDigit(prev) && char.IsLetterOrDigit(next)) ? "_" : "\\_");
                        break;
                    case '~':
                        sb.Append(prev == '~' || next == '~' ? "\\~" : "~");
                        break;
                    case '<':
                        sb.Append(t.AsSpan(i + 1).StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "\\<" : "<");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
