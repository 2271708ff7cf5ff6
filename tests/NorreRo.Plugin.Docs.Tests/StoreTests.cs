/*
 * Exercises the docs store over in-memory data and the import path against a started site: moving
 * and deleting pages within a parent level, copying pages into versions, the import plan built
 * from an uploaded zip, and front matter writing and parsing. StoreAsync saves locale "de" pages
 * in the given order with sort 10, 20, 30, and the assertions rely on ids following that order
 * from 1, so parent 1 means the first page. TreeAsync flattens a version's pages to "parent:slug"
 * ordered by parent, then sort.
 */
using System.IO.Compression;
using System.Text;
using NorreRo.Host;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The rules the admin rests on: the store's moves, deletes and version copies, the import plan and front matter.</summary>
public class StoreTests
{
    private static async Task<DocsStore> StoreAsync(params (string Slug, long Parent)[] pages)
    {
        var data = new MemoryData();
        DocsStore.Declare(data);
        var store = new DocsStore(data);
        var sort = 0;
        foreach (var (slug, parent) in pages)
            await store.SaveAsync(new DocPage { Slug = slug, Title = slug, ParentId = parent, Locale = "de", Sort = sort += 10 });
        return store;
    }

    private static async Task<string> TreeAsync(DocsStore store, string version = "") =>
        string.Join(",", (await store.PagesOfAsync("de", version)).OrderBy(p => p.ParentId).ThenBy(p => p.Sort).Select(p => $"{p.ParentId}:{p.Slug}"));

    [Fact]
    public async Task MoveSwapsNeighboursAndRenumbersTheLevel()
    {
        var store = await StoreAsync(("a", 0), ("b", 0), ("c", 0), ("kid", 1));
        // Page 3 is c; moving it by -1 swaps it with b and renumbers the root level, while kid
        // stays under a.
        await store.MoveAsync((await store.GetAsync(3))!, -1);
        Assert.Equal("0:a,0:c,0:b,1:kid", await TreeAsync(store));
        Assert.Equal([10L, 20L, 30L], (await store.PagesOfAsync("de", "")).Where(p => p.ParentId == 0).OrderBy(p => p.Sort).Select(p => p.Sort));
        // Page 1 is already first, so moving it up changes nothing.
        await store.MoveAsync((await store.GetAsync(1))!, -1);
        Assert.Equal("0:a,0:c,0:b,1:kid", await TreeAsync(store));
    }

    [Fact]
    public async Task DeleteMovesChildrenUpAndRenamesClashes()
    {
        var store = await StoreAsync(("guide", 0), ("index", 0), ("index", 1), ("setup", 1), ("deep", 4));
        // Deleting guide lifts its children index and setup to the root; index clashes with the
        // root page of that slug and becomes index-2, while deep stays under setup (id 4).
        await store.DeleteAsync((await store.GetAsync(1))!);
        Assert.Equal("0:index,0:index-2,0:setup,4:deep", await TreeAsync(store));
    }

    [Fact]
    public async Task VersionCopyRelinksParentsWithFreshGroupsAndTheDefaultFallsBack()
    {
        var store = await StoreAsync(("a", 0), ("b", 1));
        // Gives a a group key so the copy can be shown to get a different one.
        await store.EnsureGroupAsync((await store.GetAsync(1))!);
        Assert.Null(await store.AddVersionAsync("1.0", "", "", false));
        // Both adds are expected to return null; 2.0 names 1.0 and passes true as its last
        // argument.
        Assert.Null(await store.AddVersionAsync("2.0", "", "1.0", true));
        var copy = await store.PagesOfAsync("de", "2.0");
        // In the copy, b points at the copied a, not at page 1.
        Assert.Equal(copy.Single(p => p.Slug == "a").Id, copy.Single(p => p.Slug == "b").ParentId);
        Assert.NotEqual((await store.GetAsync(1))!.GroupKey, copy.Single(p => p.Slug == "a").GroupKey);
        Assert.Equal("2.0", DocsStore.DefaultVersion(await store.VersionsAsync()));
        // Deleting 2.0 removes its pages, and the default falls back to 1.0.
        Assert.True(await store.DeleteVersionAsync("2.0"));
        Assert.Empty(await store.PagesOfAsync("de", "2.0"));
        Assert.Equal("1.0", DocsStore.DefaultVersion(await store.VersionsAsync()));
    }

    [Fact]
    public async Task ImportPlanSortsEachFileIntoItsStatus()
    {
        await using var site = await Site.StartAsync();
        await site.PutPagesAsync(new { path = "same", title = "Same", body = "Text\n" }, new { path = "old", title = "Old", body = "Alt\n" });
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable; disposing the archive at the end of this block writes the zip
        // before ms.ToArray reads it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in new[] {
                ("de/same.md", "---\ntitle: \"Same\"\n---\nText\n"), ("de/old.md", "---\ntitle: \"Older\"\n---\nAlt\n"),
                ("de/new.md", "Neu"), ("de/fehlt/kind.md", "x"), ("de/suche.md", "x"), ("fr/x.md", "x"), ("de/../x.md", "x") })
            {
                // No BOM, so each file starts directly with its text.
                await using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                await w.WriteAsync(text);
            }
        var plan = await AdminTests.UploadAsync(site, ms.ToArray());
        Assert.Contains("1 neu · 1 geändert · 1 unverändert · 2 fehlerhaft (übersprungen).", plan);
        // The row for old shows the incoming title Older and names Titel as the changed field.
        Assert.Contains("<code>old</code></td><td><span>Older</span></td><td><span>Titel</span>", plan);
        Assert.Contains("fr/x.md", plan);
        Assert.Contains("de/../x.md", plan);
    }

    [Fact]
    public void FrontMatterRoundTripsAndPlainFilesAreAllBody()
    {
        var meta = new FrontMatter { Title = "Say \"hi\"\nnow", Summary = "S", Sort = 20, Draft = true, Format = "html", TranslationOf = "a/b" };
        var text = DocsTransfer.Write(meta, "## Body\n");
        // Keys come out in a fixed order; strings are quoted with escaped quotes and newlines,
        // while sort, draft and format are not.
        Assert.StartsWith("---\ntitle: \"Say \\\"hi\\\"\\nnow\"\nsummary: \"S\"\nsort: 20\ntranslationOf: \"a/b\"\ndraft: true\nformat: html\n---\n", text);
        // A leading BOM and CRLF line ends still parse, and the body keeps its CRLF.
        var (read, body) = DocsTransfer.Split("\uFEFF" + text.Replace("\n", "\r\n"));
        Assert.Equal((meta.Title, meta.Summary, meta.Sort, meta.Draft, meta.Format, meta.TranslationOf, (string?)null),
            (read.Title, read.Summary, read.Sort, read.Draft, read.Format, read.TranslationOf, read.Icon));
        Assert.Equal("## Body\r\n", body);
        // Without a fence on the first line the whole text is body, even with a later --- line.
        var (none, all) = DocsTransfer.Split("## Nur Text\n---\n");
        Assert.Null(none.Title);
        Assert.Equal("## Nur Text\n---\n", all);
    }
}
