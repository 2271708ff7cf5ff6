/*
 * Registers the documentation section with the host and supplies the data behind the site-wide
 * hooks. Configure runs once at startup and wires strings, storage, settings, public routes, admin
 * pages, page blocks and menu elements. It also hands over SitemapAsync, LinksAsync and MediaAsync
 * as callbacks. The first two build a DocsView per language, without a version, to list addresses
 * from the page tree. MediaAsync instead scans the stored page bodies directly.
 */
using System.Text.RegularExpressions;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Docs;

public sealed partial class DocsPlugin : IPlugin
{
    /// <summary>
    /// Inline SVG markup given to the sections block as its icon.
    /// </summary>
    private const string SvgBook = "<path d=\"M3 19a9 9 0 0 1 9 0a9 9 0 0 1 9 0\"/>"
        + "<path d=\"M3 6a9 9 0 0 1 9 0a9 9 0 0 1 9 0\"/>"
        + "<path d=\"M3 6v13\"/><path d=\"M12 6v13\"/><path d=\"M21 6v13\"/>";

    private const string SvgSearch = "<circle cx=\"10\" cy=\"10\" r=\"7\"/><path d=\"M21 21l-6-6\"/>";

    /// <summary>
    /// Indexable addresses: the home and every page of each language. Languages without
    /// pages are skipped, except the default one.
    /// </summary>
    private static async Task<IEnumerable<SitemapEntry>> SitemapAsync(
        IPluginContext ctx, CancellationToken ct)
    {
        // With indexing switched off in settings, the sitemap gets no documentation entries at
        // all.
        if (!ctx.Settings.GetBool(DocsSettings.Indexing))
        {
            return Array.Empty<SitemapEntry>();
        }

        var list = new List<SitemapEntry>();
        foreach (var l in DocsUrls.Languages(ctx))
        {
            // A null version means the default version, and the visitor view is used, so only
            // visible pages are listed.
            var v = await DocsView.CreateAsync(ctx, l, null, false, ct);
            // The default language always contributes at least its home address, even with no
            // pages, while other empty languages are left out completely.
            if (v.Tree.Flat.Count == 0 && l != DocsUrls.Default(ctx))
            {
                continue;
            }

            list.Add(new SitemapEntry(v.Home, null));
            // A page whose UpdatedAt is DateTime.MinValue is treated as never stamped and gets no
            // last-modified date.
            list.AddRange(v.Tree.Flat.Select(n => new SitemapEntry(
                v.PageUrl(n), n.Page.UpdatedAt > DateTime.MinValue ? n.Page.UpdatedAt : null)));
        }

        return list;
    }

    private static async Task<IEnumerable<LinkTarget>> LinksAsync(
        IPluginContext ctx, CancellationToken ct)
    {
        var langs = DocsUrls.Languages(ctx);
        var list = new List<LinkTarget>();
        foreach (var lang in langs)
        {
            // The language tag only appears when several languages exist, for example "en" gives "
            // (EN)", so single-language sites keep plain titles.
            var suffix = langs.Count > 1 ? " (" + lang.ToUpperInvariant() + ")" : "";
            var v = await DocsView.CreateAsync(ctx, lang, null, false, ct);
            list.Add(new LinkTarget(DocsSettings.TitleOf(ctx) + suffix, v.Home));
            list.Add(new LinkTarget(ctx.T("docs.search") + suffix, v.SearchUrl));
            list.AddRange(v.Tree.Flat.Select(n => new LinkTarget(
                string.Concat(Enumerable.Repeat("– ", n.Depth)) + n.Page.Title + suffix, v.PageUrl(n))));
        }

        // The cap applies to the combined list in language order, so on large sites the pages of
        // later languages can be cut off first.
        return list.Take(300).ToList();
    }

    /// <summary>Every upload address referenced in the body of a documentation page.</summary>
    private static async Task<IEnumerable<string>> MediaAsync(
        IPluginContext ctx, CancellationToken ct)
    {
        // Ordinal set, so an upload referenced by several pages, or several times in one body, is
        // reported once.
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var page in await new DocsStore(ctx.Data).AllPagesAsync(ct))
        {
            // Scans raw bodies of every page regardless of format, so Markdown and HTML references
            // are both caught.
            foreach (Match m in UploadRx().Matches(page.Body))
            {
                found.Add(m.Value);
            }
        }

        return found;
    }

    /// <summary>
    /// The match stops at whitespace, quotes, parentheses, angle brackets or a closing square
    /// bracket, so "![x](/uploads/a.png)" yields "/uploads/a.png" without the closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"/uploads/[^\s""'()<>\]]+")]
    private static partial Regex UploadRx();

    public void Configure(IPluginBuilder b)
    {
        DocsStrings.Register(b);
        DocsStore.Declare(b.Data);
        DocsSettings.Declare(b.Settings);
        DocsHtml.RegisterParts(b);

        var paths = new PublicRouteOptions { Methods = PluginMethod.Get };
        // Both the bare prefix and the catch-all path go to the same handler, which sorts out
        // language, version and page from the path; only GET is accepted.
        b.Route("/docs", DocsPublic.RouteAsync, paths);
        b.Route("/docs/{*path}", DocsPublic.RouteAsync, paths);

        b.Admin.Section("docs.nav", "ti-book-2", AdminGroup.Content, 35)
            .Page("pages", "docs.admin.pages", DocsAdmin.PagesAsync)
            .Page("pages/{id}", null, DocsAdmin.EditAsync)
            .Page("versions", "docs.admin.versions", DocsAdmin.VersionsAsync)
            .Page("convert", null, DocsAdmin.ConvertAsync)
            .Page("transfer", "docs.admin.transfer", DocsTransfer.PageAsync)
            // the edit pages hang off the tree: they light up together with it
            .Link("docs.admin.pages", "pages", "ti-list-tree", group: "pages/{id}")
            .Link("docs.admin.versions", "versions", "ti-versions")
            .Link("docs.admin.transfer", "transfer", "ti-file-zip")
            .Link("docs.admin.settings", "_settings", "ti-settings");
        b.Admin.Tile(DocsAdmin.TileAsync);
        b.Admin.RecentlyEdited(DocsAdmin.RecentAsync);

        // The sections block offers a heading, a cards or list layout defaulting to cards, and a
        // limit field with help text.
        b.Block(new BlockSpec("docs_sections", "docs.block.sections", "docs.block.sectionsDesc")
        {
            Category = "design",
            IconSvg = SvgBook,
            Fields =
            [
                new FieldSpec("heading", "docs.block.heading"),
                new FieldSpec("layout", "docs.block.layout", FieldKind.Select)
                {
                    Default = "cards",
                    Options =
                    [
                        new FieldOption("cards", "docs.set.homeCards"),
                        new FieldOption("list", "docs.set.homeList"),
                    ],
                },
                new FieldSpec("limit", "docs.block.limit") { Help = "docs.block.limitHelp" }
            ]
        }, DocsPublic.SectionsBlockAsync);

        b.Block(new BlockSpec("docs_search", "docs.block.search", "docs.block.searchDesc")
        {
            Category = "form",
            IconSvg = SvgSearch,
            Fields = [new FieldSpec("heading", "docs.block.heading")]
        }, DocsPublic.SearchBlockAsync);

        b.MenuElement(new MenuElementSpec("search", "docs.el.search")
        {
            Help = "docs.el.searchHelp",
            Icon = "search",
        }, DocsPublic.SearchElementAsync);

        b.MenuElement(new MenuElementSpec("docs", "docs.el.docs")
        {
            Help = "docs.el.docsHelp",
            Icon = "book-2",
        }, DocsPublic.DocsElementAsync);

        // These hooks call back into the generators above whenever the host builds a sitemap,
        // fills the link picker or checks which uploads are in use.
        b.Sitemap(SitemapAsync);
        b.LinkTargets("docs.lt.group", LinksAsync);
        b.MediaReferences(MediaAsync);
        b.On("site.search", DocsPublic.SiteSearchAsync);
        DocsOps.Register(b);
    }
}
