/*
 * Checks the plug-in's hooks into the host on the site PublicTests.SeededAsync builds: home-page
 * blocks shaped by query fields, menu entries, the sitemap, the admin link picker, the host's site
 * search, and admin operations. The operation helpers chain together. OpAsync posts JSON to
 * /admin/ops/{name} and requires status "applied". UndoAsync replays the undo name and args an
 * answer carries. PathsAsync lists pages as path:title, so the state before an operation can be
 * compared with the state after its undo.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The host's other extension points: blocks, menu, sitemap, link picker, site search and operations.</summary>
public class ExtensionTests
{
    [Fact]
    public async Task BlocksTakeTheirFieldsAndMenuElementsLink()
    {
        await using var site = await PublicTests.SeededAsync();
        // heading, layout and limit shape the sections block: a title, a plain list, and only the
        // first section.
        var home = await site.GetAsync("/?heading=Bereiche&layout=list&limit=1");
        Assert.Contains("<h2 class=\"docs-block-title\">Bereiche</h2><ul class=\"docs-section-list\"><li><a href=\"/docs/start\">Erste Schritte</a> <span>– Der Anfang.</span></li></ul>", home);
        // limit=1 leaves Referenz out of the list.
        Assert.DoesNotContain("<a href=\"/docs/referenz\">Referenz</a> <span>", home);
        Assert.Contains("<div class=\"docs docs-block-search\"><h2 class=\"docs-block-title\">Bereiche</h2><form class=\"docs-search\" action=\"/docs/suche\"", home);
        // Without query fields, the same block shows sections as cards.
        Assert.Contains("<a class=\"docs-card\" href=\"/docs/referenz\">", await site.GetAsync("/"));
        Assert.Contains("<li><a href=\"/docs/suche\">Suche</a><style>", home);
        // German menu entry with both sections as children.
        Assert.Contains("<li><a href=\"/docs\">Dokumentation</a><ul><li><a href=\"/docs/start\">Erste Schritte</a></li><li><a href=\"/docs/referenz\">Referenz</a></li></ul>", home);
        var en = await site.GetAsync("/en/");
        Assert.Contains("<li><a href=\"/en/docs/search\">Search</a>", en);
        // The English menu lists only start, the one section with an English page.
        Assert.Contains("<li><a href=\"/en/docs\">Documentation</a><ul><li><a href=\"/en/docs/start\">Getting started</a></li></ul>", en);
    }

    [Fact]
    public async Task SitemapListsVisiblePagesUnlessIndexingIsOff()
    {
        await using var site = await PublicTests.SeededAsync();
        var xml = await site.GetAsync("/sitemap.xml");
        // Entries are absolute, built from the client's base address without its trailing slash.
        Assert.Contains($"<loc>{site.Client.BaseAddress!.ToString().TrimEnd('/')}/docs/start/docker</loc>", xml);
        Assert.Contains("/en/docs/start</loc>", xml);
        Assert.Matches("<lastmod>\\d{4}-\\d\\d-\\d\\dT", xml);
        // The unpublished draft is left out.
        Assert.DoesNotContain("entwurf", xml);
        // With the host value indexing set to "false", the sitemap lists no URLs.
        site.Host.Values["indexing"] = "false";
        Assert.DoesNotContain("<loc>", await site.GetAsync("/sitemap.xml"));
    }

    [Fact]
    public async Task LinkTargetsAndSiteSearch()
    {
        await using var site = await PublicTests.SeededAsync();
        // The picker groups entries under "Dokumentation". A child's title carries a leading dash
        // and its language in parentheses.
        var links = JsonNode.Parse(await site.GetAsync("/admin/links"))!["Dokumentation"]!.AsArray();
        Assert.Contains(links, l => l!["title"]!.GetValue<string>() == "– Docker (DE)" && l["url"]!.GetValue<string>() == "/docs/start/docker");
        Assert.Contains(links, l => l!["url"]!.GetValue<string>() == "/en/docs/search");

        var hits = await site.GetAsync("/search?q=container");
        Assert.Contains("<li><a href=\"/docs/referenz\">Referenz</a> <small>Dokumentation</small><p>Alles über Container und mehr.</p></li>", hits);
        Assert.Contains("<a href=\"/en/docs/start\">Getting started</a>", await site.GetAsync("/en/search?q=install"));
        // A one-character query yields an empty result list.
        Assert.Contains("<ol class=\"host-results\"></ol>", await site.GetAsync("/search?q=c"));
    }

    private static async Task<JsonNode> OpAsync(Site site, string name, JsonNode? args)
    {
        // Null args are sent as an empty JSON object.
        var (_, json) = await site.SendJsonAsync(HttpMethod.Post, "/admin/ops/" + name, (args ?? new JsonObject()).ToJsonString());
        Assert.Equal("applied", json!["status"]!.GetValue<string>());
        return json;
    }

    private static async Task<JsonNode> UndoAsync(Site site, JsonNode answer) =>
        await OpAsync(site, answer["undo"]!["name"]!.GetValue<string>(), answer["undo"]!["args"]!.DeepClone());

    private static async Task<string> PathsAsync(Site site) =>
        string.Join(",", (await OpAsync(site, "page.list", null))["data"]!["pages"]!.AsArray().Select(p => $"{p!["path"]}:{p["title"]}"));

    [Fact]
    public async Task OperationsHandBackUndosThatReplay()
    {
        await using var site = await PublicTests.SeededAsync();
        var before = await PathsAsync(site);

        // Creating a page answers with a page.remove undo, and replaying it restores the earlier
        // listing.
        var created = await OpAsync(site, "page.upsert", new JsonObject { ["path"] = "neu", ["title"] = "Neu" });
        Assert.Equal("page.remove", created["undo"]!["name"]!.GetValue<string>());
        await UndoAsync(site, created);
        Assert.Equal(before, await PathsAsync(site));

        var changed = await OpAsync(site, "page.upsert", new JsonObject { ["path"] = "start", ["title"] = "Anders" });
        Assert.Contains("start:Anders", await PathsAsync(site));
        await UndoAsync(site, changed);
        Assert.Equal(before, await PathsAsync(site));

        // Deleting the section still leaves its child listed.
        var deleted = await OpAsync(site, "page.delete", new JsonObject { ["path"] = "start" });
        Assert.Contains("docker:Docker", await PathsAsync(site));
        await UndoAsync(site, deleted);
        Assert.Equal(before, await PathsAsync(site));

        var read = await OpAsync(site, "page.read", new JsonObject { ["path"] = "start/docker" });
        Assert.Equal("## Ports\n\nDer Container lauscht auf 8080.", read["data"]!["body"]!.GetValue<string>());
        // The seeded site has no versions.
        Assert.Equal("0 Version(en)", (await OpAsync(site, "version.list", null))["message"]!.GetValue<string>());
        // A missing path answers "failed", so this call bypasses OpAsync, which would require
        // "applied".
        var (_, failed) = await site.SendJsonAsync(HttpMethod.Post, "/admin/ops/page.read", """{"path":"gibt/es/nicht"}""");
        Assert.Equal("failed", failed!["status"]!.GetValue<string>());
    }
}
