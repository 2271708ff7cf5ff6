/*
 * Drives the docs plug-in's admin screens over HTTP through a started host, posting forms the way
 * a browser would and checking the HTML, JSON or files that come back. Most tests begin from the
 * site that PublicTests.SeededAsync fills, and the others from an empty Site.StartAsync; every
 * test disposes its site through await using. PathsAsync reads page paths from the JSON API to
 * check how the tree changed, and PostAndFollowAsync follows a post's 302 to the page that shows
 * the flash message. UploadAsync sends a ZIP as multipart to the transfer screen and returns
 * whichever page carries the answer.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using NorreRo.Host;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The admin screens through the host, as the admin posts their forms.</summary>
public class AdminTests
{
    /// <summary>
    /// Joins the "path" of each entry in the API's "pages" array with commas, in the order the API
    /// returns them, so one string compares the whole tree and its sibling order. The query narrows
    /// the list, as in "?version=1.0".
    /// </summary>
    private static async Task<string> PathsAsync(Site site, string query = "") =>
        string.Join(",", (await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages" + query)).Json!["pages"]!.AsArray().Select(p => p!["path"]));

    /// <summary>Posts a form and answers the redirect's target with the flash message it shows.</summary>
    private static async Task<string> PostAndFollowAsync(Site site, string url, params (string, string)[] form)
    {
        var r = await site.PostAsync(url, form);
        // A refused post would answer without a Location, so the status check comes first and
        // fails with a clear message instead of a null error on the next line.
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return await site.GetAsync(r.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task PagesListMovesAndDeletesWithChildrenMovingUp()
    {
        await using var site = await PublicTests.SeededAsync();
        var list = await site.GetAsync("/admin/p/docs/pages");
        // The list opens in German and offers a link to switch it to English.
        Assert.Contains("<a href=\"/admin/p/docs/pages?lang=en\">Sprache EN</a>", list);
        // The new-page link carries parent 0, language de and an empty version, with each &
        // written as &amp; inside the attribute.
        Assert.Contains("href=\"/admin/p/docs/pages/0?parent=0&amp;lang=de&amp;v=\"", list);
        await PostAndFollowAsync(site, "/admin/p/docs/pages", ("action", "up"), ("id", "4"));
        // PathsAsync keeps the API's order, so this equality checks where the moved page now
        // stands among its siblings, not only which pages exist.
        Assert.Equal("referenz,start,start/docker,start/entwurf", await PathsAsync(site));
        var after = await PostAndFollowAsync(site, "/admin/p/docs/pages", ("action", "delete"), ("id", "1"));
        // The flash message quotes the deleted page's title, here the page with id 1.
        Assert.Contains("„Erste Schritte“ wurde gelöscht.", after);
        // The children of the deleted "start" move up a level: start/docker becomes docker and
        // start/entwurf becomes entwurf. The paths are sorted first, so only membership is checked
        // here.
        Assert.Equal("docker,entwurf,referenz", string.Join(",", (await PathsAsync(site)).Split(',').Order()));
    }

    [Fact]
    public async Task EditorCreatesChecksConvertsAndTranslates()
    {
        await using var site = await Site.StartAsync();
        // Id 0 in the URL means a new page. A title of one space counts as blank, so the form is
        // shown again with its message instead of redirecting, and the test reads that answer
        // directly.
        var refused = await site.PostAsync("/admin/p/docs/pages/0", ("action", "save"), ("title", " "), ("lang", "de"), ("parent", "0"), ("body", "x"));
        Assert.Contains("Bitte einen Titel eingeben.", await refused.Content.ReadAsStringAsync());

        var saved = await site.PostAsync("/admin/p/docs/pages/0", ("action", "save"), ("title", "Über uns"), ("lang", "de"), ("parent", "0"),
            ("body", "## Kopf\n\n**fett**"), ("format", "md"), ("published", "1"));
        // The first page on an empty site gets id 1, and a successful save redirects to its edit
        // page.
        Assert.Equal("/admin/p/docs/pages/1", saved.Headers.Location!.OriginalString);
        Assert.Contains("Gespeichert.", await site.GetAsync("/admin/p/docs/pages/1"));
        await site.PostAsync("/admin/p/docs/pages/0", ("action", "save"), ("title", "Kind"), ("lang", "de"), ("parent", "1"), ("body", "k"), ("published", "1"));
        // The path comes from the title: "Über uns" becomes "ueber-uns", and the child saved with
        // parent 1 is placed under it as "ueber-uns/kind".
        Assert.Equal("ueber-uns,ueber-uns/kind", await PathsAsync(site));

        const string markdown = "## Kopf\n\n```bash\necho hi\n```\n\n> [!TIP]\n> **fett**";
        // Posting a markdown body with format "html" converts the stored body to HTML.
        await site.PostAsync("/admin/p/docs/pages/1", ("action", "save"), ("title", "Über uns"), ("parent", "0"), ("body", markdown),
            ("format", "html"), ("published", "1"));
        var html = (await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/1")).Json!;
        Assert.Equal("html", html["format"]!.GetValue<string>());
        // The fenced block becomes a docs-code wrapper whose head names the language "bash", and
        // the TIP callout becomes a docs-callout-tip note with the German title "Tipp".
        Assert.Equal("<h2>Kopf</h2><div class=\"docs-code docs-code-has-head\"><div class=\"docs-code-head\"><span class=\"docs-code-lang\">bash</span></div>"
            + "<pre><code class=\"language-bash\">echo hi</code></pre></div><div class=\"docs-callout docs-callout-tip\" role=\"note\">"
            + "<p class=\"docs-callout-title\">Tipp</p><p><strong>fett</strong></p></div>", html["body"]!.GetValue<string>());
        // An HTML page is edited in a rich textarea named body_html instead of body.
        Assert.Contains("<textarea name=\"body_html\" rows=\"20\" class=\"rich\">", await site.GetAsync("/admin/p/docs/pages/1"));
        // And back: the fence keeps its language and the callout its kind.
        await site.PostAsync("/admin/p/docs/pages/1", ("action", "save"), ("title", "Über uns"), ("parent", "0"),
            ("body_html", html["body"]!.GetValue<string>()), ("format", "md"), ("published", "1"));
        // Converting back gives the original markdown with one trailing newline added.
        Assert.Equal(markdown + "\n", (await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/1")).Json!["body"]!.GetValue<string>());
        // A switch to HTML refused for its blank title shows the converted body, and the corrected post keeps it.
        var refusedSwitch = await (await site.PostAsync("/admin/p/docs/pages/1", ("action", "save"), ("title", " "), ("parent", "0"),
            ("body", markdown), ("format", "html"), ("published", "1"))).Content.ReadAsStringAsync();
        // The regex skips one optional newline right after the textarea tag, and Singleline lets
        // ".*?" run across the body's line breaks. The match is HTML-decoded so that the next post
        // sends the body exactly as a browser would.
        var shown = WebUtility.HtmlDecode(Regex.Match(refusedSwitch, "<textarea name=\"body_html\"[^>]*>\n?(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value);
        await site.PostAsync("/admin/p/docs/pages/1", ("action", "save"), ("title", "Über uns"), ("parent", "0"), ("body_html", shown),
            ("format", "html"), ("published", "1"));
        // The body is unchanged after the round trip, which shows that the refused form offered
        // the converted HTML and not the raw markdown.
        Assert.Equal(html["body"]!.GetValue<string>(), (await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/1")).Json!["body"]!.GetValue<string>());

        // translationOf=1 with lang=en opens an empty form that is marked as an English
        // translation of page 1.
        var start = await site.GetAsync("/admin/p/docs/pages/0?translationOf=1&lang=en&v=");
        Assert.Contains("Übersetzung von „Über uns“ (DE)", start);
        // The translation form is prefilled with the original page's path "ueber-uns".
        Assert.Contains("value=\"ueber-uns\"", start);
        // No "published" field is sent, as when a browser leaves the box unticked.
        await site.PostAsync("/admin/p/docs/pages/0", ("action", "save"), ("title", "About us"), ("lang", "en"), ("translationOf", "1"),
            ("parent", "0"), ("body_html", "<p>Hi</p>"), ("format", "html"));
        // Pages 1 and 2 already exist, so the translation gets id 3 and is saved as a draft.
        var en = (await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/3")).Json!;
        Assert.False(en["published"]!.GetValue<bool>());
        // Once the translation exists, the edit page of the original offers a link to open it.
        Assert.Contains("Übersetzung EN öffnen", await site.GetAsync("/admin/p/docs/pages/1"));
    }

    [Fact]
    public async Task VersionsAddCopyMakeDefaultAndKeepTheLast()
    {
        await using var site = await PublicTests.SeededAsync();
        // The name " 1.0! " is saved as "1.0", without the spaces or the "!", and the label "Eins"
        // is accepted alongside it.
        Assert.Contains("Version 1.0 angelegt.", await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "add"), ("name", " 1.0! "), ("label", "Eins")));
        await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "add"), ("name", "2.0"), ("copyFrom", "1.0"));
        // copyFrom gives 2.0 the same page paths as 1.0.
        Assert.Equal(await PathsAsync(site, "?version=1.0"), await PathsAsync(site, "?version=2.0"));
        // Adding a name that already exists is refused with a flash message.
        Assert.Contains("Version 2.0 gibt es schon.", await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "add"), ("name", "2.0")));

        await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "default"), ("name", "2.0"));
        // When 2.0 is the default, the public home links to 1.0 under /docs/v/1.0.
        Assert.Contains("href=\"/docs/v/1.0\"", await site.GetAsync("/docs"));
        await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "delete"), ("name", "2.0"));
        var last = await PostAndFollowAsync(site, "/admin/p/docs/versions", ("action", "delete"), ("name", "1.0"));
        // Deleting 2.0 leaves 1.0 as the only version. Deleting that one too is refused with a
        // danger alert, and 1.0 stays listed as the default.
        Assert.Contains("alert tone-danger", last);
        Assert.Contains("<strong>1.0</strong></span><span class=\"badge tone-primary\">Standard</span>", last);
    }

    [Fact]
    public async Task TransferExportsAndImportsIntoAnEmptySite()
    {
        // The archive has to outlive the source site, so it is declared outside the using block
        // that disposes that site.
        byte[] zip;
        await using (var source = await PublicTests.SeededAsync())
        {
            await source.GetAsync("/admin");
            // The image bytes 1, 2, 3 are added and referenced from "referenz", so the export
            // carries a media file along with the pages.
            await source.Host.AddMediaAsync("a.png", [1, 2, 3], default);
            await source.PutPagesAsync(new { path = "referenz", body = "![Bild](/uploads/a.png)" });
            // The raw client is used because the answer is a ZIP file and not a page.
            var r = await source.Client.GetAsync("/admin/p/docs/transfer?export=1");
            Assert.Equal("application/zip", r.Content.Headers.ContentType!.MediaType);
            zip = await r.Content.ReadAsByteArrayAsync();
        }
        await using var site = await Site.StartAsync();
        // An import runs in two steps. "check" shows a plan, and "apply" writes it once it is sent
        // back with the plan's hash.
        var plan = await UploadAsync(site, zip);
        Assert.Contains("5 neu · 0 geändert · 0 unverändert · 0 fehlerhaft", plan);
        // The hash is read from the plan's hidden field as hex digits.
        var hash = Regex.Match(plan, "name=\"hash\" value=\"([0-9a-f]+)\"").Groups[1].Value;
        var done = await PostAndFollowAsync(site, "/admin/p/docs/transfer", ("action", "apply"), ("hash", hash));
        Assert.Contains("Import fertig: 5 geschrieben, 0 unverändert, 0 Fehler. Neue Bilder in der Mediathek: 1.", done);
        Assert.Equal("referenz,start,start/docker,start/entwurf", string.Join(",", (await PathsAsync(site)).Split(',').Order()));
        // The image reaches the empty site byte for byte.
        Assert.Equal([1, 2, 3], site.Host.Upload("a.png"));
        // A plan is gone once it has been applied, so a second apply with the same hash is
        // refused.
        Assert.Contains("nicht mehr da", await PostAndFollowAsync(site, "/admin/p/docs/transfer", ("action", "apply"), ("hash", hash)));

        Assert.Contains("Das ist keine lesbare ZIP-Datei.", await UploadAsync(site, Encoding.UTF8.GetBytes("kein zip")));
        // 50 << 20 is 52,428,800 bytes, and one more byte is enough to be refused as too large.
        Assert.Contains("Die Datei ist zu groß", await UploadAsync(site, new byte[(50 << 20) + 1]));
        // A "check" posted without a file redirects with a message asking for a ZIP.
        Assert.Contains("Bitte eine ZIP-Datei wählen.", await PostAndFollowAsync(site, "/admin/p/docs/transfer", ("action", "check")));
    }

    /// <summary>
    /// Posts action "check" and the bytes as the file field "zip" named docs.zip. The transfer
    /// screen may answer in the same response or through a redirect, so the helper follows a 302
    /// and otherwise returns the body it already read.
    /// </summary>
    internal static async Task<string> UploadAsync(Site site, byte[] zip)
    {
        var form = new MultipartFormDataContent { { new StringContent("check"), "action" }, { new ByteArrayContent(zip), "zip", "docs.zip" } };
        var r = await site.Client.PostAsync("/admin/p/docs/transfer", form);
        var text = await r.Content.ReadAsStringAsync();
        return r.StatusCode == HttpStatusCode.Redirect ? await site.GetAsync(r.Headers.Location!.OriginalString) : text;
    }

    [Fact]
    public async Task SettingsChangeThePublicSite()
    {
        await using var site = await PublicTests.SeededAsync();
        var form = await site.GetAsync("/admin/p/docs/_settings");
        Assert.Contains("<select name=\"homeLayout\"><option value=\"cards\" selected>Karten</option>", form);
        // The checkbox fields are left out of the post, just as unticked boxes send nothing from a
        // browser.
        await PostAndFollowAsync(site, "/admin/p/docs/_settings", ("title", "Handbuch"), ("intro", "Hallo."), ("homeLayout", "list"),
            ("customCss", ".docs{color:red}"));
        var home = await site.GetAsync("/docs");
        Assert.Contains("<title>Handbuch</title>", home);
        Assert.Contains("Hallo.", home);
        Assert.Contains("<ul class=\"docs-section-list\">", home);
        Assert.Contains(".docs{color:red}", home);
        Assert.Contains("<meta name=\"robots\" content=\"noindex\">", home);
        // Unticked boxes switch the table of contents, the pager and the date off.
        var page = await site.GetAsync("/docs/start");
        Assert.DoesNotContain("<aside class=\"docs-toc\">", page);
        Assert.DoesNotContain("<nav class=\"docs-pager\"", page);
        Assert.DoesNotContain("<span class=\"docs-updated\">", page);
    }

    [Fact]
    public async Task DashboardShowsTileAndRecentPages()
    {
        await using var site = await PublicTests.SeededAsync();
        // Changing "referenz" makes it the most recently edited page.
        await site.PutPagesAsync(new { path = "referenz", summary = "Zuletzt" });
        var html = await site.GetAsync("/admin");
        Assert.Contains("<span>Doku-Seiten</span><strong>5</strong><small>Entwürfe: 1</small>", html);
        // Collects, in page order, the ids of every link to a page's edit screen on the dashboard.
        var recent = Regex.Matches(html, "<a href=\"/admin/p/docs/pages/(\\d+)\">").Select(m => m.Groups[1].Value).ToList();
        // The first entry, id 4, is the page that was just changed.
        Assert.Equal("4", recent[0]);
        Assert.Equal(5, recent.Count);
    }

    [Fact]
    public async Task MediaLibraryMarksFilesThePagesUse()
    {
        await using var site = await Site.StartAsync();
        await site.Host.AddMediaAsync("used.png", [1], default);
        await site.Host.AddMediaAsync("free.png", [2], default);
        // One markdown page and one HTML page both refer to used.png, so the usage check covers
        // image references in both formats.
        await site.PutPagesAsync(new { path = "a", title = "A", body = "![x](/uploads/used.png)" },
            new { path = "b", title = "B", format = "html", body = "<p><img src=\"/uploads/used.png\"></p>" });
        var html = await site.GetAsync("/admin/media");
        // Assert.Matches treats the expected text as a pattern. The badge, not the number cell,
        // tells which files are used.
        Assert.Matches("used.png</a></td><td class=\"right\"><span>1</span></td><td><span class=\"badge tone-primary\">in use", html);
        Assert.Matches("free.png</a></td><td class=\"right\"><span>1</span></td><td><span class=\"badge tone-muted\">not in use", html);
    }
}
