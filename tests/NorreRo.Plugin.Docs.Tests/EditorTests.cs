/*
 * Runs the docs editor end to end: the convert endpoint turns Markdown into a block list (the
 * visual state) and back, renders previews, and the page form can save visual state in place of
 * the body. A Playwright-driven Chromium then checks the reader script and the visual editor
 * itself. Each test starts its own Site, seeds pages through the pages API, and reads results
 * either from the convert JSON or from the body the API stores. The round trips rest on one rule:
 * a block that still carries "raw" is written back verbatim, and a block with only "html" is
 * converted anew.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The visual editor's server side, the convert endpoint, and the two browser scripts the pages load.</summary>
public class EditorTests
{
    /// <summary>
    /// Shared Markdown: a preamble, a level-2 heading, a paragraph with three spaces and asterisk
    /// emphasis, an unchecked task and a js fence. The triple space and the asterisks survive only
    /// when a block is written back from its raw text, so the assertions below can tell kept blocks
    /// from rebuilt ones.
    /// </summary>
    private const string Body = "Vorwort\n\n## Kopf\n\nErster   Absatz mit *Stil*.\n\n- [ ] offen\n\n```js\nlet a = 1;\n```\n";

    /// <summary>
    /// Sends lang "de" and an empty version ahead of the caller's fields, requires 200 and returns
    /// the parsed JSON. The caller's "action" field picks the operation.
    /// </summary>
    private static async Task<JsonNode> ConvertAsync(Site site, params (string, string)[] fields)
    {
        var r = await site.PostAsync("/admin/p/docs/convert", [("lang", "de"), ("v", ""), .. fields]);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }

    [Fact]
    public async Task ConvertKeepsUntouchedBlocksAndRewritesEditedOnes()
    {
        await using var site = await Site.StartAsync();
        // The target page is seeded so the doc: link can resolve to /docs/ziel#ports in the
        // preview further down.
        await site.PutPagesAsync(new { path = "ziel", title = "Ziel", body = "## Ports" });
        // With the link line appended, the blocks come out as 0 preamble, 1 heading, 2 paragraph,
        // 3 task list, 4 code and 5 link paragraph, which are the indexes used below.
        var state = await ConvertAsync(site, ("action", "visual"), ("body", Body + "\n[Ziel](doc:ziel#ports)\n"));
        var blocks = state["blocks"]!.AsArray();
        // The untouched paragraph keeps its raw Markdown, triple space and trailing blank line
        // included.
        Assert.Equal("Erster   Absatz mit *Stil*.\n\n", blocks[2]!["raw"]!.GetValue<string>());
        Assert.Contains("<input type=\"checkbox\">", blocks[3]!["html"]!.GetValue<string>());
        Assert.Contains("data-lang=\"js\"", blocks[4]!["html"]!.GetValue<string>());
        Assert.Contains("<a href=\"doc:ziel#ports\" class=\"docs-doclink\">Ziel</a>", blocks[5]!["html"]!.GetValue<string>());

        // As the script hands it back: the heading edited, the task box ticked, the rest untouched.
        blocks[1] = new JsonObject { ["html"] = "<h3>Neuer <b>Kopf</b> <code>C:\\.x</code></h3>" };
        blocks[3] = new JsonObject { ["html"] = "<ul><li class=\"docs-task\"><input type=\"checkbox\" checked> offen</li></ul>" };
        // The code block still has its raw field, so this html is ignored and the fence comes back
        // unchanged.
        blocks[4]!["html"] = "ignored while raw stands";
        // Blocks 1 and 3 have no raw and are rebuilt from html: h3 becomes ###, b becomes **, the
        // code span keeps its backslash, and the checked box becomes [x]. Every other block is
        // copied from raw.
        var markdown = (await ConvertAsync(site, ("action", "markdown"), ("visual", state.ToJsonString())))["markdown"]!.GetValue<string>();
        Assert.Equal("Vorwort\n\n### Neuer **Kopf** `C:\\.x`\n\nErster   Absatz mit *Stil*.\n\n- [x] offen\n\n```js\nlet a = 1;\n```\n\n[Ziel](doc:ziel#ports)\n", markdown);

        // A visual preview renders a full document with the title as h1, resolves doc: links to
        // public URLs, and also returns the Markdown it rendered from.
        var preview = await ConvertAsync(site, ("action", "preview"), ("mode", "visual"), ("visual", state.ToJsonString()), ("title", "Titel"));
        Assert.StartsWith("<!doctype html>", preview["html"]!.GetValue<string>());
        Assert.Contains("<h1>Titel</h1>", preview["html"]!.GetValue<string>());
        Assert.Contains("<a href=\"/docs/ziel#ports\">Ziel</a>", preview["html"]!.GetValue<string>());
        Assert.Equal(markdown, preview["markdown"]!.GetValue<string>());
        // In md mode the preview response has no markdown field.
        Assert.Null((await ConvertAsync(site, ("action", "preview"), ("mode", "md"), ("body", "x")))["markdown"]);

        // An empty block array gets 400, as does an unknown action. A GET on the endpoint gets
        // 405.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.PostAsync("/admin/p/docs/convert", ("action", "markdown"), ("visual", "[]"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.PostAsync("/admin/p/docs/convert", ("action", "nichts"))).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await site.Client.GetAsync("/admin/p/docs/convert")).StatusCode);
    }

    [Fact]
    public async Task SavingInVisualModeStoresTheStateAsMarkdown()
    {
        await using var site = await Site.StartAsync();
        await site.PutPagesAsync(new { path = "seite", title = "Seite", body = Body });
        // Page 1 is the only page seeded. Its form starts in md mode and carries the convert URL,
        // language and version that the editor script reads.
        var editor = await site.GetAsync("/admin/p/docs/pages/1");
        Assert.Contains("<form method=\"post\" id=\"docs-page-form\"", editor);
        Assert.Contains("<input type=\"hidden\" name=\"md_mode\" value=\"md\">", editor);
        Assert.Contains("<div id=\"docs-ed-config\" hidden data-url=\"/admin/p/docs/convert\" data-lang=\"de\" data-v=\"\"", editor);
        Assert.Contains("<script src=\"/assets/docs/docs-editor.js\"></script>", editor);
        Assert.Contains("<button type=\"button\" class=\"btn btn-primary\" data-docs-ed-doc-go=\"\">", editor);

        var state = await ConvertAsync(site, ("action", "visual"), ("body", Body));
        // Drops the code block and appends a paragraph holding a doclink anchor, the way the
        // script hands edits back.
        state["blocks"]!.AsArray().RemoveAt(4);
        state["blocks"]!.AsArray().Add(new JsonObject { ["html"] = "<p>Neu mit <a class=\"docs-doclink\" href=\"doc:seite#kopf\">Link</a></p>" });
        // The body field holds stale text. With md_mode set to visual, the stored body is the
        // Markdown built from md_visual instead.
        await site.PostAsync("/admin/p/docs/pages/1", ("action", "save"), ("title", "Seite"), ("parent", "0"), ("body", "veraltet"),
            ("md_mode", "visual"), ("md_visual", state.ToJsonString()), ("published", "1"));
        var (_, page) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/1");
        // The anchor with class docs-doclink comes back as a doc: Markdown link, and the code
        // fence is gone with its block.
        Assert.Equal("Vorwort\n\n## Kopf\n\nErster   Absatz mit *Stil*.\n\n- [ ] offen\n\nNeu mit [Link](doc:seite#kopf)\n", page!["body"]!.GetValue<string>());
    }

    [Fact]
    public async Task ReaderScriptCopiesCodeAndMarksTheHeadingInView()
    {
        await using var site = await Site.StartAsync();
        // Forty filler paragraphs put the second heading far enough down that scrolling to it
        // changes which TOC entry is current.
        var filler = string.Concat(Enumerable.Repeat("Ein Absatz, der Platz nimmt.\n\n", 40));
        await site.PutPagesAsync(new { path = "code", title = "Code", body = "## Eins\n\n```sh\necho eins\n```\n\n" + filler + "## Zwei\n\n```js\nlet zwei = 2;\n```\n\n" + filler });
        var page = await site.BrowseAsync();
        await page.GotoAsync("/docs/code");
        // Fails if anything makes the page scroll sideways.
        Assert.True(await page.EvaluateAsync<bool>("document.documentElement.scrollWidth <= innerWidth"), "the page is wider than the window");
        var copy = page.Locator("button[data-docs-copy]");
        await Assertions.Expect(copy).ToHaveCountAsync(2);
        await Assertions.Expect(copy.Nth(0)).ToBeVisibleAsync();
        await copy.Nth(1).ClickAsync();
        // After a click, the button's text becomes its data-copied label, and the clipboard holds
        // the code of the second block without its fence.
        await Assertions.Expect(copy.Nth(1)).ToHaveTextAsync((await copy.Nth(1).GetAttributeAsync("data-copied"))!);
        Assert.Equal("let zwei = 2;", await page.EvaluateAsync<string>("navigator.clipboard.readText()"));

        await Assertions.Expect(page.Locator(".docs-toc a[href='#eins']")).ToHaveClassAsync(new Regex("docs-current"));
        await page.EvaluateAsync("document.getElementById('zwei').scrollIntoView()");
        await Assertions.Expect(page.Locator(".docs-toc a[href='#zwei']")).ToHaveClassAsync(new Regex("docs-current"));
        await Assertions.Expect(page.Locator(".docs-toc a[href='#eins']")).Not.ToHaveClassAsync(new Regex("docs-current"));
    }

    [Fact]
    public async Task VisualEditorStoresWhatWasEditedAndKeepsTheRest()
    {
        await using var site = await Site.StartAsync();
        await site.PutPagesAsync(new { path = "ziel", title = "Ziel", body = "## Ports" },
            new { path = "seite", title = "Seite", body = "Vorwort\n\n## Kopf\n\nErster   Absatz mit *Stil*.\n\nPunkt eins\n\nLetzter Absatz.\n" });
        var page = await site.BrowseAsync();
        var visual = page.Locator(".docs-ed-visual .docs-content");
        // EndOf clicks the text and presses End, so typing goes to the end of that line. Press
        // clicks the toolbar button with that data-docs-ed value.
        async Task EndOf(string text) { await visual.GetByText(text).ClickAsync(); await page.Keyboard.PressAsync("End"); }
        Task Press(string button) => page.ClickAsync($"[data-docs-ed={button}]");
        // Submits the form, waits for the redirect back to the page's editor and returns the body
        // the API now stores.
        async Task<string> SaveAsync(long id)
        {
            await page.ClickAsync("button[name=action][value=save]");
            await page.WaitForURLAsync($"**/pages/{id}*");
            return (await site.SendJsonAsync(HttpMethod.Get, $"/api/p/docs/pages/{id}")).Json!["body"]!.GetValue<string>();
        }

        // Page 2 is "seite", the second page put.
        await page.GotoAsync("/admin/p/docs/pages/2");
        await Press("visual");
        await EndOf("Vorwort");
        await page.Keyboard.TypeAsync(" ergänzt");
        await EndOf("Punkt eins");
        await Press("ul");
        await EndOf("Letzter Absatz.");
        await page.Keyboard.TypeAsync(" ");
        await Press("docLink");
        await page.SelectOptionAsync("#docs-ed-doc-page", "ziel");
        await page.FillAsync("#docs-ed-doc-anchor", "ports");
        await page.ClickAsync("[data-docs-ed-doc-go]");
        await Press("callout");
        await page.Keyboard.TypeAsync("Vorsicht Text.");
        await Press("task");
        await page.Keyboard.TypeAsync("Neue Aufgabe");
        await visual.Locator("li.docs-task input").CheckAsync();
        // Only the edited blocks change: the triple space and *Stil* survive, the doc link follows
        // the typed space, the callout becomes a NOTE quote, and the ticked task reads [x].
        Assert.Equal("Vorwort ergänzt\n\n## Kopf\n\nErster   Absatz mit *Stil*.\n\n- Punkt eins\n\nLetzter Absatz. [Ziel](doc:ziel#ports)\n\n"
            + "> [!NOTE]\n> Vorsicht Text.\n\n- [x] Neue Aufgabe\n", await SaveAsync(2));

        // A new page's first line, typed with a bold word in it, stays one paragraph.
        await page.GotoAsync("/admin/p/docs/pages/0?parent=0&lang=de&v=");
        await page.FillAsync("input[name=title]", "Neu");
        await Press("visual");
        await visual.ClickAsync();
        await page.Keyboard.TypeAsync("Welcome to the ");
        await Press("bold");
        await page.Keyboard.TypeAsync("docs");
        await Press("bold");
        await page.Keyboard.TypeAsync(" today.");
        await page.Keyboard.PressAsync("Enter");
        await page.Keyboard.TypeAsync("More text.");
        // Two pages existed before, so the new page gets id 3.
        Assert.Equal("Welcome to the **docs** today.\n\nMore text.\n", await SaveAsync(3));
    }
}
