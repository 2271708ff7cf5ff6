/*
 * Answers the public documentation routes. RouteAsync splits the request path, takes off an
 * optional "v/<name>" version prefix, builds a DocsView for the locale and version, and sends the
 * request to the home page, the search page, a page found by path in the visible tree, or a themed
 * 404 page. Each page fills a named template part with a dictionary of text and HTML fragments,
 * then wraps it through DocsHtml.Page and, where other languages exist, DocsUrls.WithTranslations.
 * Search walks the flat tree and keeps only pages on which every query term occurs; it scores
 * title, summary and body matches and cuts a snippet around the first match. The same Search feeds
 * the search page and the site-wide JSON search, and page plain text is held in a static cache
 * keyed by page id that all requests share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using NorreRo.Plugin;

namespace NorreRo.Plugin.Docs;

/// <summary>Frontend controller for the documentation under <c>/docs</c>: the documentation home page, the
/// pages and the search. Resolves the URL (language / version / path), loads the tree of the visible pages,
/// applies the template parts and returns finished HTML.</summary>
internal static class DocsPublic
{
    /// <summary>Search entry for the top bar: a search box with the "search" icon that leads to the
    /// documentation search.</summary>
    public static Task<MenuEntry> SearchElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The current locale sets both the URL prefix and the localized search segment, so the
        // menu link and the form target stay in the same language.
        var locale = DocsUrls.Current(ctx);
        // The target is built straight from DocsUrls, so no DocsView and no page tree is loaded
        // just to show the top bar.
        var home   = DocsUrls.Prefix(ctx, locale) + "/docs/" + DocsUrls.SearchSegment(locale);
        // Html inlines SearchElementCss, which only targets the box inside .docs-menu-search,
        // rather than the full CssDocs stylesheet, and the box starts with an empty query.
        return Task.FromResult(new MenuEntry(ctx.T("docs.search"), home)
        {
            Icon = "search",
            Html = "<style>" + SearchElementCss + "</style><div class=\"docs-menu-search\">"
                 + DocsHtml.SearchBox(ctx, home, "") + "</div>"
        });
    }

    /// <summary>Search box style for the nav bar, with a fixed width.</summary>
    private const string SearchElementCss =
        ".docs-menu-search .docs-search{display:flex;gap:6px;margin:0}" +
        ".docs-menu-search .docs-search input{min-width:0;width:12em;padding:6px 10px;border:1px solid var(--line,rgba(127,127,127,.3));border-radius:8px;font:inherit;background:transparent;color:inherit}" +
        ".docs-menu-search .docs-search button{padding:6px 12px;border-radius:var(--btn-radius,8px);border:1px solid var(--docs-accent,var(--accent,#2563eb));background:var(--docs-accent,var(--accent,#2563eb));color:var(--docs-on-accent,#fff);font:inherit;cursor:pointer}";

    // --- route -----------------------------------------------------------------------------------------

    public static async Task<PluginResult> RouteAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The locale is resolved before anything else because it decides the prefix, the template
        // texts and which tree is loaded.
        var locale = DocsUrls.Current(ctx);
        // A locale the documentation doesn't publish ends with the plain NotFound result, before
        // any tree is loaded, so it does not get the themed 404 page.
        if (!DocsUrls.Publishes(ctx, locale)) return PluginResult.NotFound();

        // Segments are trimmed and lowercased, and empty entries from double or trailing slashes
        // are dropped, so "/Guide//Install/" and "/guide/install" both give ["guide", "install"].
        var segs = ctx.Request.R("path").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant()).ToList();

        string? version = null;
        // Only a leading "v" followed by at least one more segment counts as a version prefix.
        // "v/2.0/install" gives version "2.0" and segs ["install"], while a lone "v" stays an
        // ordinary page segment. The version name is lowercased like every other segment.
        if (segs.Count >= 2 && segs[0] == "v")
        {
            version = segs[1];
            segs    = segs.Skip(2).ToList();
        }

        // ctx.User.IsAdmin is handed to the view here and read back later as v.IsAdmin to decide
        // whether a page shows its edit link.
        var v = await DocsView.CreateAsync(ctx, locale, version, ctx.User.IsAdmin, ct);

        // an explicit version: an unknown one is 404, the default one is redirected to the unversioned URL
        if (version is not null)
        {
            // The version is checked against v.Versions only after the view exists, so an unknown
            // name gets the themed 404 rendered with that view.
            if (!v.Versions.Any(x => x.Name == version)) return NotFound(v);
            // The redirect keeps the remaining segments and the full query string.
            // "v/<default>/install?x=1" goes to the default version's home URL plus
            // "/install?x=1".
            if (version == v.DefaultVersion)
                return PluginResult.Redirect(DocsUrls.Home(ctx, locale, version, v.DefaultVersion)
                    + (segs.Count > 0 ? "/" + string.Join("/", segs) : "")
                    + Query(ctx));
        }

        // When nothing is left after the version prefix, the request is for the documentation
        // home.
        if (segs.Count == 0) return Home(v);
        // Both words reach the search page whatever the locale, so a top-level page whose path is
        // exactly "suche" or "search" is never served as a page.
        if (segs.Count == 1 && (segs[0] is "suche" or "search")) return await SearchAsync(v, ct);

        // The lowercased segments are matched against the visible tree of the chosen version; no
        // match renders the themed 404.
        var node = v.Tree.ByPath(segs);
        return node is null ? NotFound(v) : await PageOfAsync(v, node, ct);
    }

    /// <summary>
    /// Rebuilds the query from the parsed pairs, percent-escaping each key and value and joining
    /// them with "&amp;". A request without parameters gives "", so nothing is appended to the
    /// redirect.
    /// </summary>
    private static string Query(IPluginContext ctx)
        => ctx.Request.Query.Count > 0
            ? "?" + string.Join("&", ctx.Request.Query.Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)))
            : "";

    private static string NavLabel(IPluginContext ctx) => ctx.T("docs.nav.open");

    // --- documentation home ----------------------------------------------------------------------------

    /// <summary>Language links for the documentation home page: the same page in the other languages.</summary>
    private static List<KeyValuePair<string, string>> HomeAlternates(DocsView v)
        => DocsUrls.Languages(v.Ctx).Where(l => l != v.Locale)
            .Select(l => new KeyValuePair<string, string>(l, DocsUrls.Home(v.Ctx, l, v.Version, v.DefaultVersion))).ToList();

    private static PluginResult Home(DocsView v)
    {
        var ctx   = v.Ctx;
        // The configured documentation title serves as both the home heading and the browser
        // title.
        var title = DocsSettings.TitleOf(ctx);

        // The version switcher on the home page links every version to its own home, since there
        // is no page to match across versions.
        var html = ctx.RenderPart("home", new Dictionary<string, string>
        {
            ["title"]         = title,
            ["intro"]         = DocsSettings.IntroOf(ctx),
            ["nav_label"]     = NavLabel(ctx),
            ["search_html"]   = DocsHtml.SearchBox(ctx, v.SearchUrl, ""),
            ["versions_html"] = DocsHtml.Versions(v, x => DocsUrls.Home(ctx, v.Locale, x.Name, v.DefaultVersion)),
            ["sidebar_html"]  = DocsHtml.Sidebar(v, null),
            ["notice_html"]   = OldVersionNotice(v),
            ["sections_html"] = DocsHtml.Sections(v, ctx.Settings.Get(DocsSettings.HomeLayout))
        });

        // The intro doubles as the meta description. Any version other than the default is marked
        // noIndex, and the other languages' homes are attached as translations.
        return DocsUrls.WithTranslations(DocsHtml.Page(ctx, title, html, DocsSettings.IntroOf(ctx),
            status: 200, noIndex: v.Version != v.DefaultVersion), HomeAlternates(v));
    }

    /// <summary>The notice on a page of an older version, with a link to the up-to-date version. On a page of
    /// the current version there is no version to point to, so the notice only appears when there is a link.</summary>
    private static string OldVersionNotice(DocsView v, string? target = null)
    {
        // Returns nothing on the default version, or when there is only one version and so nothing
        // to switch to.
        if (v.Version == v.DefaultVersion || v.Versions.Count < 2) return "";
        var current = v.Versions.FirstOrDefault(x => x.Name == v.DefaultVersion);
        // target, when PageOfAsync supplies it, is the same page in the default version; otherwise
        // the link goes to the default version's home. If the default is missing from v.Versions,
        // its raw name is shown in the link text.
        return $"<p class=\"docs-notice\">{Escape(v.Ctx.T("docs.oldVersion", v.Versions.First(x => x.Name == v.Version).Shown))} " +
               $"<a href=\"{Escape(target ?? DocsUrls.Home(v.Ctx, v.Locale, v.DefaultVersion, v.DefaultVersion))}\">{Escape(v.Ctx.T("docs.toCurrent", current?.Shown ?? v.DefaultVersion))}</a></p>";
    }

    // --- page ------------------------------------------------------------------------------------------

    private static async Task<PluginResult> PageOfAsync(DocsView v, DocNode node, CancellationToken ct)
    {
        var ctx      = v.Ctx;
        // The per-version URLs are worked out first because both the old-version notice and the
        // version switcher below read them.
        var pageVers = await SamePageInVersionsAsync(v, node, ct);

        var page = node.Page;
        // The page is rendered once: rd.Html feeds the content and the meta fallback, and rd.Toc
        // feeds the table of contents.
        var rd   = v.Render(page);

        // With fewer than two versions the map is empty and GetValueOrDefault gives null, but
        // OldVersionNotice then returns "" before it uses the target.
        var notice = new StringBuilder(OldVersionNotice(v, pageVers.GetValueOrDefault(v.DefaultVersion)));
        // A page counts as a draft if it or any ancestor is unpublished, so a published page under
        // an unpublished section still shows the draft notice.
        if (!page.Published || node.Ancestors().Any(a => !a.Page.Published))
            notice.Append($"<p class=\"docs-notice\">{Escape(ctx.T("docs.draftNotice"))}</p>");

        // Only admins get the edit link; its URL comes from the numeric page id and is not passed
        // through Escape.
        var editLink = v.IsAdmin ? $"<a class=\"docs-edit\" href=\"{DocsAdmin.EditUrl(page.Id)}\">{Escape(ctx.T("docs.editPage"))}</a>" : "";

        // "updated" is left empty unless the lastUpdated setting is on and UpdatedAt holds a real
        // date, and the toc and prevNext settings gate their slots the same way.
        var html = ctx.RenderPart("page", new Dictionary<string, string>
        {
            ["title"]         = page.Title,
            ["summary"]       = page.Summary,
            ["nav_label"]     = NavLabel(ctx),
            ["updated"]       = ctx.Settings.GetBool(DocsSettings.LastUpdated) && page.UpdatedAt > DateTime.MinValue
                                    ? ctx.T("docs.updated", DocsHtml.Date(page.UpdatedAt, v.Locale)) : "",
            ["crumbs_html"]   = DocsHtml.Crumbs(v, node, null),
            ["notice_html"]   = notice.ToString(),
            ["sidebar_html"]  = DocsHtml.Sidebar(v, node),
            ["search_html"]   = DocsHtml.SearchBox(ctx, v.SearchUrl, ""),
            ["versions_html"] = DocsHtml.Versions(v, x => pageVers.TryGetValue(x.Name, out var t) ? t : DocsUrls.Home(ctx, v.Locale, x.Name, v.DefaultVersion)),
            ["content_html"]  = rd.Html,
            ["children_html"] = DocsHtml.Children(v, node),
            ["toc_html"]      = ctx.Settings.GetBool(DocsSettings.Toc) ? DocsHtml.Toc(ctx, rd.Toc) : "",
            ["prevnext_html"] = ctx.Settings.GetBool(DocsSettings.PrevNext) ? DocsHtml.PrevNext(v, node) : "",
            ["edit_html"]     = editLink
        });

        // The meta description is the summary or, without one, the rendered text cut at a space
        // near 160 characters by Excerpt.
        var meta = page.Summary.Length > 0 ? page.Summary : Excerpt(DocsMarkdown.Plain(rd.Html), 160);
        // noIndex covers non-default versions and unpublished pages, so only published pages of
        // the current version are meant for indexing.
        var result = DocsHtml.Page(ctx, $"{page.Title} – {DocsSettings.TitleOf(ctx)}", html, meta,
            status: 200, noIndex: v.Version != v.DefaultVersion || !page.Published);
        // Translations come from the GroupKey lookup in AlternatesAsync rather than from the
        // language homes used on the home page.
        return DocsUrls.WithTranslations(result, await AlternatesAsync(v, page, ct));
    }

    /// <summary>For every version, the URL of the same page (matched by its path) — the version's home when the
    /// page doesn't exist in it. The version switcher points to it instead of to the versions home.</summary>
    private static async Task<Dictionary<string, string>> SamePageInVersionsAsync(DocsView v, DocNode node, CancellationToken ct)
    {
        var map  = new Dictionary<string, string>(StringComparer.Ordinal);
        // With a single version the map stays empty. The switcher then falls back to version
        // homes, and the old-version notice is not shown.
        if (v.Versions.Count < 2) return map;
        // Splitting the stored path gives the same kind of segment list that RouteAsync hands to
        // ByPath.
        var path = node.Path.Split('/');

        foreach (var ver in v.Versions)
        {
            // The version being viewed reuses the tree already loaded in the view instead of
            // fetching it again.
            if (ver.Name == v.Version)
            {
                map[ver.Name] = v.PageUrl(node);
                continue;
            }
            // Every other version loads its own visible tree on each page request, so the cost
            // grows with the number of versions.
            var tree  = await v.Store.VisibleTreeAsync(v.Locale, ver.Name, ct);
            var found = tree.ByPath(path);
            // a page that only exists in the current version -> the home of the target version
            map[ver.Name] = found is not null
                ? DocsUrls.Page(v.Ctx, v.Locale, ver.Name, v.DefaultVersion, found.Path)
                : DocsUrls.Home(v.Ctx, v.Locale, ver.Name, v.DefaultVersion);
        }
        return map;
    }

    private static async Task<List<KeyValuePair<string, string>>> AlternatesAsync(DocsView v, DocPage p, CancellationToken ct)
    {
        var list = new List<KeyValuePair<string, string>>();
        // Translations are linked through a shared GroupKey, and without one there is nothing to
        // match in other languages.
        if (p.GroupKey.Length == 0)
            return HomeAlternates(v);                        // pages without a group only live in one language
        // For each other language, the visible tree of the same version is searched, and the first
        // page with the same GroupKey wins. A language without such a page links to its
        // documentation home instead.
        foreach (var l in DocsUrls.Languages(v.Ctx).Where(l => l != v.Locale))
        {
            var t = await v.Store.VisibleTreeAsync(l, v.Version, ct);
            var n = t.Flat.FirstOrDefault(n => n.Page.GroupKey == p.GroupKey);
            list.Add(new KeyValuePair<string, string>(l, n is null ? DocsUrls.Home(v.Ctx, l, v.Version, v.DefaultVersion)
                                                                   : DocsUrls.Page(v.Ctx, l, v.Version, v.DefaultVersion, n.Path)));
        }
        return list;
    }

    // --- 404 and search --------------------------------------------------------------------------------

    private static PluginResult NotFound(DocsView v)
    {
        // The 404 page reuses the "search" template part with empty results, and the count slot
        // carries the explanation text.
        var ctx  = v.Ctx;
        var html = ctx.RenderPart("search", new Dictionary<string, string>
        {
            ["title"]         = ctx.T("docs.notFound"),
            ["nav_label"]     = NavLabel(ctx),
            ["crumbs_html"]   = DocsHtml.Crumbs(v, null, ctx.T("docs.notFound")),
            ["search_html"]   = DocsHtml.SearchBox(ctx, v.SearchUrl, ""),
            ["versions_html"] = "",
            ["sidebar_html"]  = DocsHtml.Sidebar(v, null),
            ["count"]         = ctx.T("docs.notFoundText"),
            ["results_html"]  = ""
        });
        // Status 404 with noIndex and no meta description; the title is the same not-found text as
        // the heading.
        return DocsHtml.Page(ctx, ctx.T("docs.notFound"), html, null, status: 404, noIndex: true);
    }

    private static async Task<PluginResult> SearchAsync(DocsView v, CancellationToken ct)
    {
        // The view is flagged as the search page before any of the HTML helpers below are called.
        v.IsSearch = true;
        var ctx = v.Ctx;
        var q   = ctx.Request.Q("q").Trim();
        // The query is trimmed before the cap, so a 250-character query keeps its first 200
        // characters after surrounding spaces are removed.
        if (q.Length > 200) q = q[..200];                    // cap queries from search bots with enormous strings

        // Queries under two characters skip the search completely, and the page lists at most 50
        // hits.
        var hits = q.Length >= 2 ? Search(v, q, 50) : new List<Hit>();

        var sb = new StringBuilder();
        if (hits.Count > 0)
        {
            sb.Append("<ol class=\"docs-results\">");
            foreach (var h in hits)
            {
                // The titles of the page's ancestors are reversed and joined with "›". A root page
                // has no ancestors, so its path line is left out.
                var crumb = string.Join(" › ", h.Node.Ancestors().Reverse().Select(a => a.Page.Title));
                sb.Append($"<li><a href=\"{Escape(v.PageUrl(h.Node))}\">{Escape(h.Node.Page.Title)}</a>");
                if (crumb.Length > 0) sb.Append($"<div class=\"docs-result-path\">{Escape(crumb)}</div>");
                // The excerpt is raw plain text. Mark escapes it and wraps matches, using terms
                // derived again from the same q so the highlights match what was searched.
                if (h.Excerpt.Length > 0) sb.Append($"<p>{Mark(h.Excerpt, Terms(q))}</p>");
                sb.Append("</li>");
            }
            sb.Append("</ol>");
        }

        // Picks the status line. An empty q gives "", one character gives the "too short" text, no
        // hits gives "none", and otherwise one hit or many; for q "ab" with 3 hits,
        // "docs.search.many" gets 3 and "ab".
        var count = q.Length < 2 ? (q.Length == 0 ? "" : ctx.T("docs.search.short"))
                  : hits.Count == 0 ? ctx.T("docs.search.none", q)
                  : ctx.T(hits.Count == 1 ? "docs.search.one" : "docs.search.many", hits.Count, q);

        // In the version switcher each version links to its own search page with the same q, so
        // switching versions runs the same search there.
        var html = ctx.RenderPart("search", new Dictionary<string, string>
        {
            ["title"]         = ctx.T("docs.search"),
            ["count"]         = count,
            ["nav_label"]     = NavLabel(ctx),
            ["crumbs_html"]   = DocsHtml.Crumbs(v, null, ctx.T("docs.search")),
            ["search_html"]   = DocsHtml.SearchBox(ctx, v.SearchUrl, q),
            ["versions_html"] = DocsHtml.Versions(v, x => DocsUrls.Search(ctx, v.Locale, x.Name, v.DefaultVersion) + (q.Length > 0 ? "?q=" + Uri.EscapeDataString(q) : "")),
            ["sidebar_html"]  = DocsHtml.Sidebar(v, null),
            ["results_html"]  = sb.ToString()
        });

        // Every step above runs synchronously; this await only keeps the method async to match the
        // Task signature.
        await Task.CompletedTask;
        return DocsHtml.Page(ctx, $"{ctx.T("docs.search")} – {DocsSettings.TitleOf(ctx)}", html, null, noIndex: true);
    }

    // --- blocks ----------------------------------------------------------------------------------------

    public static async Task<PluginResult> SectionsBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The block always shows the default version through a non-admin view, whoever is viewing
        // the page that holds it.
        var v       = await DocsView.CreateAsync(ctx, DocsUrls.Current(ctx), null, asAdmin: false, ct);
        var heading = ctx.Block?.Get("heading") ?? "";
        // Any layout value other than "list", including a missing one, gives "cards".
        var layout  = ctx.Block?.Get("layout") == "list" ? "list" : "cards";
        // NumberStyles.None rejects signs and spaces, so "-3" or " 5" fall back to 0 like a
        // missing value, and "100" is clamped to 60.
        var limit   = int.TryParse(ctx.Block?.Get("limit"), NumberStyles.None, CultureInfo.InvariantCulture, out var l)
                        ? Math.Clamp(l, 0, 60) : 0;

        var head = heading.Length > 0 ? "<h2 class=\"docs-block-title\">" + Escape(heading) + "</h2>" : "";
        var html = head + DocsHtml.Sections(v, layout, limit);
        // The fragment brings the full CssDocs stylesheet with it because the block can sit on
        // pages that are not documentation pages.
        return PluginResult.Fragment($"<style>{CssDocs}</style><section class=\"section\"><div class=\"container\"><div class=\"docs\">{html}</div></div></section>");
    }

    public static Task<PluginResult> SearchBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var locale  = DocsUrls.Current(ctx);
        var heading = ctx.Block?.Get("heading") ?? "";
        var head    = heading.Length > 0 ? "<h2 class=\"docs-block-title\">" + Escape(heading) + "</h2>" : "";
        // The form target is built the same way as in SearchElementAsync, so the block needs no
        // DocsView.
        var html    = head + DocsHtml.SearchBox(ctx, DocsUrls.Prefix(ctx, locale) + "/docs/" + DocsUrls.SearchSegment(locale), "");
        return Task.FromResult(PluginResult.Fragment($"<style>{CssDocs}</style><section class=\"section\"><div class=\"container\"><div class=\"docs docs-block-search\">{html}</div></div></section>"));
    }

    /// <summary>Site search: one JSON object with the documentation hits for <c>q</c>, at most <c>max</c>, in an
    /// optional <c>locale</c>. Hits come from the public view and use the frontend URLs.</summary>
    public static async Task<JsonNode?> SiteSearchAsync(IPluginContext ctx, JsonNode payload, CancellationToken ct)
    {
        var q = payload?["q"]?.GetValue<string>() ?? "";
        // Only an integer max counts, and it is clamped to 1..20; anything else gives 5.
        var max = payload?["max"] is JsonValue mv && mv.TryGetValue(out int m) ? Math.Clamp(m, 1, 20) : 5;
        // A missing or empty locale falls back to DocsUrls.Default rather than the request's
        // current locale.
        var locale = payload?["locale"]?.GetValue<string>() is { Length: > 0 } l ? l : DocsUrls.Default(ctx);
        // null means no documentation hits: the query is under two characters after trimming, or
        // the locale isn't published.
        if (q.Trim().Length < 2 || !DocsUrls.Publishes(ctx, locale)) return null;

        // Site search always uses the default version and a non-admin view, so the URLs point at
        // public pages.
        var v = await DocsView.CreateAsync(ctx, locale, null, false, ct);
        var hits = Search(v, q, max);
        if (hits.Count == 0) return null;

        var items = new JsonArray();
        // Each hit becomes an object with a title, a URL, the raw excerpt and a kind label. Score
        // is divided by 10, so a page scoring 24 reports 2.4.
        foreach (var h in hits)
            items.Add(new JsonObject
            {
                ["title"] = h.Node.Page.Title, ["url"] = v.PageUrl(h.Node),
                ["text"] = h.Excerpt, ["kind"] = ctx.T("docs.search.kind"),
                ["score"] = h.Score / 10.0
            });
        return new JsonObject { ["items"] = items };
    }

    // --- menu element ------------------------------------------------------------------------------------

    public static async Task<MenuEntry> DocsElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only the root pages of the tree become child entries; deeper pages never appear in this
        // menu.
        var v = await DocsView.CreateAsync(ctx, DocsUrls.Current(ctx), null, false, ct);
        return new MenuEntry(DocsSettings.TitleOf(ctx), v.Home)
        {
            Icon     = "book-2",
            Children = v.Tree.Roots.Select(r => new MenuEntry(r.Page.Title, v.PageUrl(r))).ToList()
        };
    }

    // --- search: tokenized, scored, snippets with marked hits -------------------------------------------

    /// <summary>Plain text of a page, cached per version of the row — rendering + stripping the markup is the
    /// expensive part of a search and a page only changes when <c>UpdatedAt</c> moves.</summary>
    private static readonly ConcurrentDictionary<long, (DateTime At, string Text)> PlainCache = new();

    private static string PlainOf(DocsView v, DocPage p)
    {
        // A cached text is used only while its stored UpdatedAt equals the page's current one, so
        // any edit that moves UpdatedAt renders the page again.
        if (PlainCache.TryGetValue(p.Id, out var c) && c.At == p.UpdatedAt) return c.Text;
        var text = DocsMarkdown.Plain(v.Render(p).Html);
        // Once more than 20,000 entries are held, the whole cache is cleared at once instead of
        // removing single entries.
        if (PlainCache.Count > 20_000) PlainCache.Clear();
        PlainCache[p.Id] = (p.UpdatedAt, text);
        return text;
    }

    /// <summary>
    /// Splits the query on space, tab, comma and semicolon, strips quotes, drops terms under two
    /// characters, removes case-insensitive duplicates and keeps at most 8. The query `"Setup"
    /// config, ab x SETUP` gives ["Setup", "config", "ab"].
    /// </summary>
    private static List<string> Terms(string q)
        => q.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('"', '\''))
            .Where(t => t.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8).ToList();

    /// <summary>
    /// A search result: the matched node, its summed score and a plain-text snippet that is not yet
    /// escaped.
    /// </summary>
    internal sealed record Hit(DocNode Node, double Score, string Excerpt);

    internal static List<Hit> Search(DocsView v, string q, int max)
    {
        var terms = Terms(q);
        // A query made only of one-character pieces, such as "a b", has no terms and returns no
        // hits.
        if (terms.Count == 0) return new List<Hit>();

        var hits = new List<Hit>();
        // Every page of the visible tree is checked, and pages whose plain text isn't cached are
        // rendered along the way.
        foreach (var n in v.Tree.Flat)
        {
            var p     = n.Page;
            var plain = PlainOf(v, p);
            double score = 0;
            var all   = true;

            foreach (var t in terms)
            {
                bool inTitle   = p.Title.Contains(t, StringComparison.OrdinalIgnoreCase);
                bool inSummary = p.Summary.Contains(t, StringComparison.OrdinalIgnoreCase);
                int  occ       = Count(plain, t);
                // Terms are combined with AND: a single term found in neither title, summary nor
                // body drops the page.
                if (!inTitle && !inSummary && occ == 0) { all = false; break; }
                // Per term, a title match adds 10, a title equal to the term adds 10 more, a
                // summary match adds 4, and body hits add up to 10. For "install" against title
                // "Install" with 3 body hits: 10 + 10 + 0 + 3 = 23.
                score += (inTitle ? 10 : 0) + (p.Title.Equals(t, StringComparison.OrdinalIgnoreCase) ? 10 : 0)
                       + (inSummary ? 4 : 0) + Math.Min(occ, 10);
            }

            if (!all) continue;
            // boost when the whole query appears in the title
            score += q.Length > 3 && p.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ? 8 : 0;
            // A page with no body text gets its snippet from the summary instead.
            var snippet = Snippet(plain.Length > 0 ? plain : p.Summary, terms);
            hits.Add(new Hit(n, score, snippet));
        }

        // Higher scores come first, ties go to shallower pages, and the list is cut to max after
        // sorting.
        return hits.OrderByDescending(h => h.Score).ThenBy(h => h.Node.Depth).Take(max).ToList();
    }

    /// <summary>
    /// Counts case-insensitive occurrences that don't overlap, because each search resumes after
    /// the previous match. "aaaa" holds "aa" twice, and counting stops at 50.
    /// </summary>
    private static int Count(string text, string term)
    {
        int c = 0;
        for (int i = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); i >= 0 && c < 50;
             c++, i = text.IndexOf(term, i + term.Length, StringComparison.OrdinalIgnoreCase)) { }
        return c;
    }

    /// <summary>A window around the first occurrence, cut at word boundaries, ~220 chars.</summary>
    internal static string Snippet(string text, IReadOnlyList<string> terms)
    {
        // Text of up to 220 characters is returned whole, with no ellipsis.
        if (text.Length <= 220) return text;
        // The window centres on the earliest match of any term. If no term is in the text, for
        // example when it matched only the title, the window starts at 0.
        var first = terms.Select(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // The window opens up to 70 characters before that match.
        int start = Math.Max(0, first - 70);

        // The start moves past the next space only if that space comes before the match, so the
        // snippet doesn't begin mid-word and the match stays inside.
        if (start > 0) { int sp = text.IndexOf(' ', start); if (sp > 0 && sp < first) start = sp + 1; }
        int end = Math.Min(text.Length, start + 220);
        // The end is pulled back to the last space at or before it, but only if that space lies
        // beyond the match. With the match at 500 in 1000 characters, the window runs from about
        // 430 to about 650.
        if (end < text.Length) { int sp = text.LastIndexOf(' ', end); if (sp > first) end = sp; }

        // The ellipses mark only the sides that were cut, so a window starting at 0 has no leading
        // "… ".
        return (start > 0 ? "… " : "") + text[start..end] + (end < text.Length ? " …" : "");
    }

    /// <summary>Highlights the terms in the excerpt (HTML-escaped).</summary>
    internal static string Mark(string text, IReadOnlyList<string> terms)
    {
        // Builds the output from escaped pieces so the match offsets always refer to the unescaped
        // text.
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int at = -1, len = 0;
            foreach (var t in terms)
            {
                int j = text.IndexOf(t, i, StringComparison.OrdinalIgnoreCase);
                // At each step the earliest match among all terms wins, and on a tie at the same
                // spot the longer term wins. With terms "doc" and "docs", "Docs here" gives
                // "<mark>Docs</mark> here".
                if (j >= 0 && (at < 0 || j < at || (j == at && t.Length > len))) { at = j; len = t.Length; }
            }
            // When no term occurs after i, the rest of the text is escaped and appended as it is.
            if (at < 0) { sb.Append(Escape(text[i..])); break; }
            sb.Append(Escape(text[i..at])).Append("<mark>").Append(Escape(text.Substring(at, len))).Append("</mark>");
            // Scanning resumes after the marked text, so marks never overlap or nest.
            i = at + len;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cuts at the last space at or before max when that space lies past position 40, otherwise
    /// cuts hard at max, and appends " …". Text of up to max characters is returned unchanged.
    /// </summary>
    internal static string Excerpt(string text, int max)
        => text.Length <= max ? text : text[..(text.LastIndexOf(' ', max) is var sp && sp > 40 ? sp : max)] + " …";

    /// <summary>
    /// All text placed into HTML in this class goes through this single helper.
    /// </summary>
    private static string Escape(string s) => DocsMarkdown.EscapeHtml(s);

    // --- styles ------------------------------------------------------------------------------------------

    /// <summary>The plugin's stylesheet. Colors go through the plugin's own variables (<c>--docs-*</c>), which
    /// fall back to the design tokens <c>--accent</c> and <c>--line</c>.</summary>
    private const string CssDocs =
        ".container.docs-container{max-width:var(--docs-width,1360px);width:100%}\r\n" +
        ".docs{--d-line:var(--docs-line,var(--line,rgba(127,127,127,.22)));--d-accent:var(--docs-accent,var(--accent,#2563eb));--d-on-accent:var(--docs-on-accent,#fff);--d-soft:var(--docs-soft,rgba(127,127,127,.07));--d-code-bg:var(--docs-code-bg,rgba(127,127,127,.1));--d-radius:var(--docs-radius,10px);--d-top:calc(var(--mat-adminbar-h,0px) + var(--docs-sticky-top,84px));color:inherit}\r\n" +
        ".docs-layout{display:grid;grid-template-columns:minmax(0,260px) minmax(0,1fr);gap:40px;align-items:start}\r\n" +
        ".docs-layout.docs-has-toc{grid-template-columns:minmax(0,260px) minmax(0,1fr) minmax(0,220px)}\r\n" +
        ".docs-sidebar,.docs-toc{position:sticky;top:var(--d-top);max-height:calc(100vh - var(--d-top) - 16px);overflow-y:auto;overflow-x:hidden;font-size:.93em;padding:0 14px 16px 0;scrollbar-gutter:stable;scrollbar-width:thin;scrollbar-color:transparent transparent}\r\n" +
        ".docs-sidebar:hover,.docs-toc:hover,.docs-sidebar:focus-within{scrollbar-color:rgba(127,127,127,.45) transparent}\r\n" +
        ".docs-sidebar::-webkit-scrollbar,.docs-toc::-webkit-scrollbar{width:8px}.docs-sidebar::-webkit-scrollbar-thumb,.docs-toc::-webkit-scrollbar-thumb{background:transparent;border-radius:8px}\r\n" +
        ".docs-sidebar:hover::-webkit-scrollbar-thumb,.docs-toc:hover::-webkit-scrollbar-thumb{background:rgba(127,127,127,.45)}\r\n" +
        ".docs-main{min-width:0}\r\n" +
        ".docs-nav-cb{position:absolute;opacity:0;pointer-events:none}.docs-nav-btn{display:none}\r\n" +
        ".docs-nav a{text-decoration:none;color:inherit;display:block;padding:6px 12px;border-radius:6px;line-height:1.4}\r\n" +
        ".docs-nav a:hover{background:var(--d-soft)}.docs-nav .docs-current>a,.docs-nav .docs-current>details>summary>a,.docs-nav-home.docs-current{color:var(--d-accent);background:var(--d-soft);font-weight:650}\r\n" +
        ".docs-nav-home{font-weight:700;margin:0 0 8px}\r\n" +
        ".docs-nav ul{list-style:none;margin:0;padding:0}.docs-nav ul ul{margin:2px 0 4px 12px;padding-left:8px;border-left:1px solid var(--d-line)}\r\n" +
        ".docs-nav-root>li.docs-nav-section{margin:0 0 10px}.docs-nav-root>li.docs-nav-section>a,.docs-nav-root>li.docs-nav-section>details>summary>a{font-weight:650;text-transform:none}\r\n" +
        ".docs-nav summary{list-style:none;display:flex;align-items:center;cursor:pointer}.docs-nav summary::-webkit-details-marker{display:none}\r\n" +
        ".docs-nav summary>a{flex:1}.docs-nav summary::after{content:\"\";width:7px;height:7px;margin:0 8px 0 4px;border-right:1.5px solid currentColor;border-bottom:1.5px solid currentColor;transform:rotate(-45deg);opacity:.5;transition:transform .15s;flex:none}\r\n" +
        ".docs-nav details[open]>summary::after{transform:rotate(45deg)}\r\n" +
        ".docs-nav li.docs-draft>a,.docs-nav li.docs-draft>details>summary>a{opacity:.55;font-style:italic}\r\n" +
        ".docs-search{display:flex;gap:6px;margin:0 0 14px}.docs-search input{flex:1;min-width:0;padding:8px 12px;border:1px solid var(--d-line);border-radius:8px;font:inherit;background:transparent;color:inherit}\r\n" +
        ".docs-search button{padding:8px 14px;border-radius:var(--btn-radius,8px);border:1px solid var(--d-accent);background:var(--d-accent);color:var(--d-on-accent);font:inherit;font-weight:600;cursor:pointer}\r\n" +
        ".docs-hero .docs-search{max-width:560px;margin:18px 0 0}.docs-hero .docs-search input{padding:12px 16px;font-size:1.05em}\r\n" +
        ".docs-versions{margin:0 0 14px;border:1px solid var(--d-line);border-radius:8px}.docs-versions summary{cursor:pointer;padding:7px 12px}.docs-versions summary span{opacity:.7}\r\n" +
        ".docs-versions ul{list-style:none;margin:0;padding:4px}.docs-versions a{display:block;padding:5px 8px;border-radius:6px;text-decoration:none;color:inherit}.docs-versions .docs-current a{color:var(--d-accent);font-weight:650}\r\n" +
        ".docs-versions em{font-style:normal;font-size:.8em;opacity:.7}\r\n" +
        ".docs-crumbs ol{display:flex;flex-wrap:wrap;gap:6px;list-style:none;margin:0 0 14px;padding:0;font-size:.88em;opacity:.8}\r\n" +
        ".docs-crumbs li+li::before{content:\"›\";margin-right:6px;opacity:.6}.docs-crumbs a{text-decoration:none}\r\n" +
        ".docs-head h1,.docs-hero h1{margin:0 0 8px;font-family:var(--docs-font-head,var(--font-head,inherit));font-size:clamp(1.7rem,3vw,2.4rem);line-height:1.2}\r\n" +
        ".docs-lead{font-size:1.12em;opacity:.8;margin:0 0 8px}.docs-head{margin:0 0 22px;padding:0 0 16px;border-bottom:1px solid var(--d-line)}\r\n" +
        ".docs-hero{margin:0 0 30px}\r\n" +
        ".docs-notice{padding:10px 14px;border-radius:8px;margin:0 0 16px;background:var(--d-soft);border:1px solid var(--d-line)}\r\n" +
        ".docs-content{line-height:1.7;overflow-wrap:anywhere}\r\n" +
        ".docs-content h2,.docs-content h3,.docs-content h4{font-family:var(--docs-font-head,var(--font-head,inherit));line-height:1.3;scroll-margin-top:var(--d-top)}\r\n" +
        ".docs-content h2{margin:2em 0 .6em;font-size:1.5em;padding-bottom:.3em;border-bottom:1px solid var(--d-line)}.docs-content h3{margin:1.6em 0 .5em;font-size:1.2em}\r\n" +
        ".docs-content>:first-child{margin-top:0}\r\n" +
        ".docs-anchor{margin-left:8px;opacity:0;text-decoration:none;font-weight:400}.docs-content h2:hover .docs-anchor,.docs-content h3:hover .docs-anchor,.docs-content h4:hover .docs-anchor{opacity:.45}\r\n" +
        ".docs-content a{color:var(--docs-link,var(--d-accent))}\r\n" +
        ".docs-content code{font-family:var(--docs-font-code,ui-monospace,SFMono-Regular,Menlo,Consolas,monospace);font-size:.88em;background:var(--d-code-bg);padding:.12em .38em;border-radius:5px}\r\n" +
        ".docs-code{position:relative;margin:0 0 1.2em}.docs-code pre{margin:0;padding:14px 16px;border-radius:var(--d-radius);background:var(--docs-pre-bg,#0f172a);color:var(--docs-pre-fg,#e2e8f0);overflow:auto;line-height:1.55;font-size:.9em}\r\n" +
        ".docs-code pre code{background:none;padding:0;font-size:inherit;color:inherit}\r\n" +
        ".docs-code-head{display:flex;align-items:center;justify-content:space-between;gap:12px;min-height:30px;padding:4px 8px 4px 16px;border-radius:var(--d-radius) var(--d-radius) 0 0;background:var(--docs-pre-bg,#0f172a);border-bottom:1px solid rgba(255,255,255,.08)}\r\n" +
        ".docs-code-has-head pre{border-radius:0 0 var(--d-radius) var(--d-radius)}\r\n" +
        ".docs-code-lang{font-size:.72em;text-transform:uppercase;letter-spacing:.06em;color:var(--docs-pre-fg,#e2e8f0);opacity:.6}\r\n" +
        ".docs-nav li,.docs-toc li,.docs-versions li,.docs-children li{margin:0;padding:0;background:none}\r\n" +
        ".docs-copy{margin-left:auto;padding:2px 8px;font:inherit;font-size:.75em;border-radius:6px;border:1px solid rgba(255,255,255,.25);background:transparent;color:var(--docs-pre-fg,#e2e8f0);cursor:pointer}\r\n" +
        ".docs-content blockquote{margin:0 0 1.2em;padding:8px 16px;border-left:3px solid var(--d-line);opacity:.9}\r\n" +
        ".docs-callout{margin:0 0 1.2em;padding:12px 16px;border-radius:var(--d-radius);border:1px solid var(--d-line);border-left-width:4px;background:var(--d-soft)}\r\n" +
        ".docs-callout>:last-child{margin-bottom:0}.docs-callout-title{font-weight:700;margin:0 0 4px}\r\n" +
        ".docs-callout-note{border-left-color:var(--d-accent)}.docs-callout-tip{border-left-color:#16a34a;background:rgba(22,163,74,.07)}\r\n" +
        ".docs-callout-important{border-left-color:#7c3aed;background:rgba(124,58,237,.07)}.docs-callout-warning{border-left-color:#d97706;background:rgba(217,119,6,.08)}\r\n" +
        ".docs-callout-caution{border-left-color:#dc2626;background:rgba(220,38,38,.07)}\r\n" +
        ".docs-table{overflow-x:auto;margin:0 0 1.2em;overflow-wrap:normal}.docs-table table{border-collapse:collapse;width:100%;font-size:.94em}\r\n" +
        ".docs-table th,.docs-table td{border:1px solid var(--d-line);padding:7px 10px;text-align:left;vertical-align:top}.docs-table th{background:var(--d-soft)}\r\n" +
        ".docs-content img{max-width:100%;height:auto;border-radius:6px}\r\n" +
        ".docs-content li.docs-task{list-style:none;margin-left:-1.3em}.docs-broken{text-decoration:line-through dotted;opacity:.7}\r\n" +
        ".docs-children{margin:2em 0 0}.docs-children-title{font-size:1.1em;margin:0 0 .6em}\r\n" +
        ".docs-children ul{list-style:none;margin:0;padding:0;display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:10px}\r\n" +
        ".docs-children a{display:block;height:100%;box-sizing:border-box;padding:12px 14px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit}\r\n" +
        ".docs-children a:hover,.docs-card:hover{border-color:var(--d-accent)}.docs-children span{display:block;margin-top:4px;font-size:.9em;opacity:.75}\r\n" +
        ".docs-foot{display:flex;flex-wrap:wrap;gap:12px;justify-content:space-between;margin:2.4em 0 0;padding:12px 0 0;border-top:1px solid var(--d-line);font-size:.86em;opacity:.8}\r\n" +
        ".docs-pager{display:grid;grid-template-columns:1fr 1fr;gap:12px;margin:18px 0 0}.docs-pager>span:empty{display:none}\r\n" +
        ".docs-pager a{display:block;padding:12px 16px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit}.docs-pager a:hover{border-color:var(--d-accent)}\r\n" +
        ".docs-pager .docs-next{text-align:right;grid-column:2}.docs-pager span{display:block;font-size:.82em;opacity:.7}.docs-pager strong{color:var(--d-accent)}\r\n" +
        ".docs-toc-title{font-weight:700;margin:0 0 8px;font-size:.85em;text-transform:uppercase;letter-spacing:.05em;opacity:.7}\r\n" +
        ".docs-toc ul{list-style:none;margin:0;padding:0 0 0 10px;border-left:1px solid var(--d-line)}.docs-toc li.docs-l3{padding-left:12px}\r\n" +
        ".docs-toc a{display:block;padding:3px 0;text-decoration:none;color:inherit;opacity:.75}.docs-toc a:hover,.docs-toc a.docs-current{opacity:1;color:var(--d-accent)}\r\n" +
        ".docs-cards{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:16px}\r\n" +
        ".docs-card{display:flex;flex-direction:column;gap:6px;padding:20px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit;background:var(--docs-card-bg,transparent);transition:border-color .15s,transform .15s}\r\n" +
        ".docs-card:hover{transform:translateY(-2px)}\r\n" +
        ".docs-card-icon{width:40px;height:40px;border-radius:10px;display:grid;place-items:center;background:var(--d-soft);color:var(--d-accent);font-size:1.3em}\r\n" +
        ".docs-card-title{font-size:1.1em}.docs-card-text{opacity:.8;font-size:.94em}.docs-card-sub{margin-top:auto;padding-top:6px;font-size:.82em;opacity:.6}\r\n" +
        ".docs-section-list{line-height:1.9}\r\n" +
        ".docs-results{list-style:none;margin:0;padding:0}.docs-results li{padding:14px 0;border-top:1px solid var(--d-line)}\r\n" +
        ".docs-results a{font-weight:650;font-size:1.05em;text-decoration:none}.docs-results .docs-result-path{font-size:.82em;opacity:.65;margin:2px 0}.docs-results p{margin:4px 0 0;opacity:.85}\r\n" +
        ".docs-results mark{background:rgba(250,204,21,.35);color:inherit;border-radius:3px;padding:0 2px}\r\n" +
        ".docs-empty,.docs-count{opacity:.75}\r\n" +
        "@media(max-width:1180px){.docs-layout.docs-has-toc{grid-template-columns:minmax(0,240px) minmax(0,1fr)}.docs-toc{display:none}}\r\n" +
        "@media(max-width:860px){.docs-layout,.docs-layout.docs-has-toc{grid-template-columns:minmax(0,1fr);gap:16px}\r\n" +
        "  .docs-nav-btn{display:inline-flex;align-items:center;gap:8px;justify-self:start;padding:8px 14px;border:1px solid var(--d-line);border-radius:8px;cursor:pointer;font-weight:600}\r\n" +
        "  .docs-nav-btn::before{content:\"\";width:14px;height:10px;border-top:2px solid currentColor;border-bottom:2px solid currentColor;box-shadow:inset 0 4px 0 -2px currentColor}\r\n" +
        "  .docs-sidebar{position:static;max-height:none;overflow:visible;padding:0}\r\n" +
        "  .docs-nav-cb:not(:checked)~.docs-sidebar>:not(.docs-search),.docs-nav-cb:not(:checked)~.docs-sidebar:not(:has(>.docs-search)){display:none}\r\n" +
        "  .docs-nav-cb:checked~.docs-sidebar{border:1px solid var(--d-line);border-radius:var(--d-radius);padding:12px}\r\n" +
        "  .docs-pager{grid-template-columns:1fr}.docs-pager .docs-next{grid-column:1}}";
}
