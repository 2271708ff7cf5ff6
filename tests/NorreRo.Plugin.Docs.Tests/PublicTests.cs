/*
 * Renders the public docs site on a seeded host and checks HTML fragments of the home, a page with
 * its Markdown features and navigation, search, versions with redirects, not-found answers and
 * language strings. SeededAsync, also used by ExtensionTests, puts five entries in one call:
 * sections start and referenz, the child start/docker, an unpublished draft, and an English page
 * that translates start. German pages sit at unprefixed URLs and English under /en. Page ids
 * follow the put order, so the draft is page 3.
 */
using System.Net;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The public site through the host: home, pages, search, versions and errors.</summary>
public class PublicTests
{
    /// <summary>Two sections, a child, a draft, and an English translation of the first section.</summary>
    internal static async Task<Site> SeededAsync(params string[] args)
    {
        // Extra args go through Site.StartAsync onto the host's command line.
        var site = await Site.StartAsync(args);
        await site.PutPagesAsync(
            new { path = "start", title = "Erste Schritte", summary = "Der Anfang.", icon = "rocket",
                body = "## Installation\n\n```bash\nnpm install\n```\n\n## Konfiguration\n\n| A | B |\n|---|---|\n| 1 | 2 |\n\n"
                    + "> [!NOTE]\n> Hinweis hier.\n\n- [ ] offen\n- [x] fertig\n\nSiehe [Docker](doc:start/docker#ports) und [weg](doc:gibt/es/nicht)." },
            new { path = "start/docker", title = "Docker", body = "## Ports\n\nDer Container lauscht auf 8080." },
            new { path = "start/entwurf", title = "Entwurf", published = false, body = "Noch geheim." },
            new { path = "referenz", title = "Referenz", body = "Alles über Container und mehr." },
            new { path = "start", title = "Getting started", locale = "en", translationOf = "start", body = "## Install" });
        return site;
    }

    [Fact]
    public async Task HomeShowsSettingsTextsSectionsAndAlternates()
    {
        await using var site = await SeededAsync();
        var html = await site.GetAsync("/docs");
        Assert.Contains("<title>Dokumentation</title>", html);
        Assert.Contains("<meta name=\"description\" content=\"Anleitungen", html);
        Assert.Contains("<form class=\"docs-search\" action=\"/docs/suche\"", html);
        Assert.Contains("<a class=\"docs-card\" href=\"/docs/start\">", html);
        Assert.Contains("ti-rocket", html);
        // The child page shows as a subtitle on its section card.
        Assert.Contains("<span class=\"docs-card-sub\">Docker</span>", html);
        Assert.Contains("<link rel=\"alternate\" hreflang=\"en\" href=\"/en/docs\">", html);
        Assert.DoesNotContain("noindex", html);
        Assert.Contains("<title>Documentation</title>", await site.GetAsync("/en/docs"));
    }

    [Fact]
    public async Task PageRendersMarkdownWithNavigation()
    {
        await using var site = await SeededAsync();
        var html = await site.GetAsync("/docs/start");
        // Headings get ids from their text, plus an anchor link to themselves.
        Assert.Contains("<h2 id=\"installation\">Installation<a class=\"docs-anchor\" href=\"#installation\"", html);
        // The copy button ships hidden. The reader test shows it visible once the script has run.
        Assert.Contains("<button type=\"button\" class=\"docs-copy\" data-docs-copy data-copied=\"Kopiert\" hidden>Kopieren</button>", html);
        Assert.Contains("<div class=\"docs-table\"><table>", html);
        Assert.Contains("<div class=\"docs-callout docs-callout-note\" role=\"note\"><p class=\"docs-callout-title\">Hinweis</p>", html);
        Assert.Contains("<li class=\"docs-task\"><input type=\"checkbox\" disabled checked> fertig</li>", html);
        // The doc: link resolves to the child's public URL with its fragment.
        Assert.Contains("<a href=\"/docs/start/docker#ports\">Docker</a>", html);
        Assert.Contains("<li aria-current=\"page\">Erste Schritte</li>", html);
        Assert.Contains("<section class=\"docs-children\">", html);
        // The TOC lists level-2 headings under class docs-l2.
        Assert.Contains("<li class=\"docs-l2\"><a href=\"#konfiguration\">Konfiguration</a></li>", html);
        // The next link leads to the first child.
        Assert.Contains("<a class=\"docs-next\" href=\"/docs/start/docker\" rel=\"next\">", html);
        Assert.Contains("class=\"docs-updated\"", html);
        Assert.Contains("<meta name=\"description\" content=\"Der Anfang.\">", html);
        Assert.Contains("<link rel=\"alternate\" hreflang=\"en\" href=\"/en/docs/start\">", html);
        Assert.Contains("<script src=\"/assets/docs/docs.js\" defer></script>", html);
        // Drafts and the edit link are the signed-in admin's alone.
        Assert.DoesNotContain("Entwurf", html);
        Assert.DoesNotContain("docs-edit", html);
        // To an anonymous visitor the draft does not exist.
        await site.GetAsync("/docs/start/entwurf", HttpStatusCode.NotFound);
        // The client's cookie container keeps what this visit sets. After it, the draft renders
        // with an edit link to page 3, and the section page shows draft markup.
        await site.GetAsync("/admin");
        var asAdmin = await site.GetAsync("/docs/start/entwurf");
        Assert.Contains("<a class=\"docs-edit\" href=\"/admin/p/docs/pages/3\">", asAdmin);
        Assert.Contains("docs-draft", await site.GetAsync("/docs/start"));
    }

    [Fact]
    public async Task SearchMarksHitsAndCounts()
    {
        await using var site = await SeededAsync();
        var html = await site.GetAsync("/docs/suche?q=container");
        // German results use German quotes and count both pages mentioning container.
        Assert.Contains("<p class=\"docs-count\">2 Treffer für „container“.</p>", html);
        Assert.Contains("Alles über <mark>Container</mark> und mehr.", html);
        Assert.Contains("<div class=\"docs-result-path\">Erste Schritte</div>", html);
        // The German site answers under /docs/search as well as /docs/suche.
        Assert.Contains("Bitte mindestens zwei Zeichen", await site.GetAsync("/docs/search?q=c"));
        Assert.Contains("Keine Treffer für „zebra“", await site.GetAsync("/docs/search?q=zebra"));
        // English output escapes the quotes as &quot;.
        Assert.Contains("1 result for &quot;install&quot;.", await site.GetAsync("/en/docs/search?q=install"));
    }

    [Fact]
    public async Task VersionsRedirectsAndNotFound()
    {
        await using var site = await SeededAsync();
        await site.PostAsync("/admin/p/docs/versions", ("action", "add"), ("name", "1.0"));
        // 2.0 is copied from 1.0 and made the default, so 1.0 becomes an older version.
        await site.PostAsync("/admin/p/docs/versions", ("action", "add"), ("name", "2.0"), ("copyFrom", "1.0"), ("makeDefault", "1"));

        // An older version's page shows a notice linking to the current page, is marked noindex,
        // and keeps its links inside the version.
        var old = await site.GetAsync("/docs/v/1.0/start");
        Assert.Contains("<p class=\"docs-notice\">Sie lesen die Dokumentation für Version 1.0. <a href=\"/docs/start\">", old);
        Assert.Contains("<meta name=\"robots\" content=\"noindex\">", old);
        Assert.Contains("<a href=\"/docs/v/1.0/start/docker#ports\">Docker</a>", old);
        // Addresses carry the language prefix, and the version only when it is not the default.
        var (_, pages) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages?locale=en&version=1.0");
        // Only a version other than the default adds /v/{name} to a URL.
        Assert.Equal("/en/docs/v/1.0/start", pages!["pages"]![0]!["url"]!.GetValue<string>());
        (_, pages) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages?locale=en");
        Assert.Equal("/en/docs/start", pages!["pages"]![0]!["url"]!.GetValue<string>());
        Assert.Contains("action=\"/en/docs/v/1.0/search\"", await site.GetAsync("/en/docs/v/1.0/start"));
        Assert.Contains("action=\"/docs/v/1.0/suche\"", await site.GetAsync("/docs/v/1.0"));

        // The default version's own prefixed URL redirects to the plain URL, keeping the query
        // string as sent.
        var r = await site.Client.GetAsync("/docs/v/2.0/start?x=1&y=a%20b");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/docs/start?x=1&y=a%20b", r.Headers.Location!.OriginalString);

        // An unknown version is a 404 that still carries the docs navigation. An unknown language
        // is a 404 with no docs markup at all.
        Assert.Contains("docs-nav", await site.GetAsync("/docs/v/9.9/start", HttpStatusCode.NotFound));
        Assert.Contains("Seite nicht gefunden", await site.GetAsync("/docs/gibt-es-nicht", HttpStatusCode.NotFound));
        Assert.DoesNotContain("docs", await site.GetAsync("/fr/docs", HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task StringsFollowTheLanguage()
    {
        await using var site = await SeededAsync();
        var de = await site.GetAsync("/docs/suche?q=xy");
        var en = await site.GetAsync("/en/docs/search?q=xy");
        Assert.Contains("placeholder=\"Dokumentation durchsuchen …\"", de);
        Assert.Contains("<h1>Suche</h1>", de);
        Assert.Contains("<h1>Search</h1>", en);
        Assert.Contains("<button type=\"submit\">Search</button>", en);
        Assert.Contains("<a href=\"/en/docs/start\">Getting started</a>", en);
    }
}
