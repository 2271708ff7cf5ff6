/*
 * Checks the plug-in's building blocks directly: DocTree ordering and path lookup,
 * DocsStore.FreeSlugAsync over in-memory data, the DocsPublic snippet, mark and excerpt helpers,
 * and DocsMarkdown rendering. Only the search test runs a Site. P builds a page whose slug is its
 * title lowercased.
 */
using NorreRo.Host;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The rules the public site rests on: the tree, slugs, URLs, search and Markdown.</summary>
public class RulesTests
{
    private static DocPage P(long id, long parent, string title, long sort = 0) =>
        new() { Id = id, ParentId = parent, Slug = title.ToLowerInvariant(), Title = title, Sort = sort };

    [Fact]
    public void TreeHangsDanglingAndSelfParentsAtTheRootInSortOrder()
    {
        // A dangling parent (99), a self-parent and a two-page loop all hang at the root. Lost
        // (10), then Alpha and Beta tied at 20 by title, then Self (30). The loop pair follows at
        // the end, LoopB (1) before LoopA (5).
        var tree = DocTree.Build([P(1, 0, "Beta", 20), P(2, 0, "Alpha", 20), P(3, 99, "Lost", 10), P(4, 4, "Self", 30), P(5, 1, "Child"),
            P(6, 7, "LoopA", 5), P(7, 6, "LoopB", 1)]);
        Assert.Equal(["Lost", "Alpha", "Beta", "Self", "LoopB", "LoopA"], tree.Roots.Select(n => n.Page.Title));
        // Flat is depth-first, so Child comes right after Beta.
        Assert.Equal(["Lost", "Alpha", "Beta", "Child", "Self", "LoopB", "LoopA"], tree.Flat.Select(n => n.Page.Title));
        // Path lookup ignores case and walks from the root, so a child's slug alone finds nothing.
        Assert.Equal("beta/child", tree.ByPath(["BETA", "child"])!.Path);
        Assert.Null(tree.ByPath(["child"]));
    }

    [Fact]
    public async Task FreeSlugNumbersClashesAndKeepsReservedNamesAtTheTop()
    {
        var data = new MemoryData();
        DocsStore.Declare(data);
        var store = new DocsStore(data);
        await store.SaveAsync(new DocPage { Slug = "intro", Title = "Intro", Locale = "de" });
        await store.SaveAsync(new DocPage { Slug = "intro-2", Title = "Intro", Locale = "de" });
        // intro and intro-2 are taken, so the next number is 3. The last argument 1 is intro's own
        // id, which keeps its slug.
        Assert.Equal("intro-3", await store.FreeSlugAsync("Intro", 0, "de", "", 0));
        Assert.Equal("intro", await store.FreeSlugAsync("Intro", 0, "de", "", 1));
        // Another locale or another parent has no clash.
        Assert.Equal("intro", await store.FreeSlugAsync("Intro", 0, "en", "", 0));
        Assert.Equal("intro", await store.FreeSlugAsync("Intro", 1, "de", "", 0));
        // suche is reserved only at the top level, where the German search page lives.
        Assert.Equal("suche-2", await store.FreeSlugAsync("Suche", 0, "de", "", 0));
        Assert.Equal("suche", await store.FreeSlugAsync("Suche", 1, "de", "", 0));
        // A title with no usable characters falls back to "seite", and long titles are cut to 80
        // characters.
        Assert.Equal("seite", await store.FreeSlugAsync("!!", 0, "de", "", 0));
        Assert.Equal(80, (await store.FreeSlugAsync(new string('a', 90), 0, "de", "", 0)).Length);
    }

    [Fact]
    public async Task SearchNeedsEveryTermAndRanksTitlesFirst()
    {
        await using var site = await Site.StartAsync();
        await site.PutPagesAsync(
            new { path = "body", title = "Allgemein", body = "Hier steht Docker und Compose." },
            new { path = "title", title = "Docker", body = "Mit Compose starten." },
            new { path = "half", title = "Nur", body = "Nur Docker." });
        // Both terms are required: "half" has Docker but no Compose. The page with Docker in its
        // title ranks above the one with it only in the body.
        var page = await site.GetAsync("/docs/suche?q=docker+compose");
        var html = page[page.IndexOf("<ol class=\"docs-results\">", StringComparison.Ordinal)..];
        Assert.Contains("2 Treffer", page);
        var (title, body) = (html.IndexOf(">Docker</a>", StringComparison.Ordinal), html.IndexOf(">Allgemein</a>", StringComparison.Ordinal));
        Assert.True(title >= 0 && body > title, $"title hit at {title}, body hit at {body}");
        Assert.DoesNotContain(">Nur</a>", html);
    }

    [Fact]
    public void SnippetMarkAndExcerptCutAtWords()
    {
        // One target word between a hundred words on either side, so the snippet is cut on both
        // ends and marked with ellipses.
        var text = string.Join(" ", Enumerable.Repeat("wort", 100)) + " ziel " + string.Join(" ", Enumerable.Repeat("ende", 100));
        var snippet = DocsPublic.Snippet(text, ["ziel"]);
        Assert.StartsWith("… wort", snippet);
        Assert.EndsWith("ende …", snippet);
        Assert.Contains("ziel", snippet);
        // Text shorter than the snippet comes back whole.
        Assert.Equal("kurz", DocsPublic.Snippet("kurz", ["x"]));
        // Matching ignores case, "Docs" is marked whole rather than as "doc", and the ampersand is
        // escaped.
        Assert.Equal("<mark>Docs</mark> &amp; <mark>doc</mark>", DocsPublic.Mark("Docs & doc", ["doc", "docs"]));
        // Ten "wort" with spaces take 49 characters. An eleventh would need 54, which exceeds 52,
        // so the cut falls at 49 and " …" is appended.
        Assert.Equal(string.Join(" ", Enumerable.Repeat("wort", 10)) + " …", DocsPublic.Excerpt(text, 52));
    }

    [Fact]
    public void MarkdownRendersIdsTocLinksAndRefusesUnsafeTargets()
    {
        // Duplicate heading ids get -2, and an id starting with a digit gets "h-". An unresolved
        // doc: link becomes a docs-broken span, javascript: targets are dropped, and raw HTML is
        // escaped.
        var doc = DocsMarkdown.Render("## Setup\n\n### 3 Schritte\n\n## Setup\n\n[a](doc:da) [b](doc:weg) [c](javascript:alert(1)) ![x](javascript:y)\n\n<b>roh</b>",
            new DocsMarkdown.Options { ResolveDoc = p => p == "da" ? "/docs/da" : null });
        Assert.Equal([(2, "setup"), (3, "h-3-schritte"), (2, "setup-2")], doc.Toc.Select(t => (t.Level, t.Id)));
        Assert.Contains("<a href=\"/docs/da\">a</a>", doc.Html);
        Assert.Contains("<span class=\"docs-broken\">b</span>", doc.Html);
        Assert.DoesNotContain("javascript", doc.Html);
        Assert.Contains("&lt;b&gt;roh&lt;/b&gt;", doc.Html);
        // Code spans keep their backslashes, and a line opening with one is no fence.
        Assert.Equal("<p>Pfad <code>C:\\Users\\.config</code></p><p><code>x</code> vorn</p><p>Text</p>",
            DocsMarkdown.Render("Pfad `C:\\Users\\.config`\n\n```x``` vorn\n\nText").Html);
        // From HTML, TOC ids come from the heading text, so the existing id "alt" gives way to
        // "zwei".
        var html = DocsMarkdown.FromHtml("<h2>Eins</h2><p>x</p><h3 id=\"alt\">Zwei</h3>");
        Assert.Equal(["eins", "zwei"], html.Toc.Select(t => t.Id));
    }
}
