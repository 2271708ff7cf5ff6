/*
 * Gathers what one request needs to draw documentation: the language, the chosen version, the list
 * of versions and the page tree. CreateAsync loads these from DocsStore. The address helpers pass
 * them on to DocsUrls, so every link stays within the same language and version. Resolve is handed
 * to the Markdown renderer through MarkdownOptions to turn documentation paths into page
 * addresses. Render keeps its output in a static cache shared by all views and requests.
 */
using System.Collections.Concurrent;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// Everything a page is drawn from: the chosen language and version, the tree, the
/// addresses and the strings. One object instead of a long reach through parameters.
/// </summary>
internal sealed class DocsView
{
    public required IPluginContext Ctx { get; init; }

    /// <summary>Rendered chapters per page and mode, with the stamp they were rendered from.</summary>
    private static readonly ConcurrentDictionary<(long Id, bool Admin), ((DateTime Updated, long Revision, string Locale) Stamp, RenderedDoc Result)> Drawn = new();

    public required DocsStore Store { get; init; }
    public required string Locale { get; init; }
    public required string Version { get; init; }
    public required string DefaultVersion { get; init; }
    public required IReadOnlyList<DocVersion> Versions { get; init; }
    public required DocTree Tree { get; init; }
    public bool IsAdmin { get; init; }
    /// <summary>
    /// The only property settable after creation, so a caller can mark an already built view as a
    /// search view.
    /// </summary>
    public bool IsSearch { get; set; }

    public string Home => DocsUrls.Home(Ctx, Locale, Version, DefaultVersion);

    public string PageUrl(DocNode n) =>
        DocsUrls.Page(Ctx, Locale, Version, DefaultVersion, n.Path);

    public string SearchUrl => DocsUrls.Search(Ctx, Locale, Version, DefaultVersion);

    /// <summary>
    /// An unknown version gets an empty tree, so no links are built for pages that do not
    /// exist. The manager sees the whole tree, visitors only the visible part.
    /// </summary>
    public static async Task<DocsView> CreateAsync(
        IPluginContext ctx, string locale, string? version, bool asAdmin, CancellationToken ct)
    {
        var store = new DocsStore(ctx.Data);
        var versions = await store.VersionsAsync(ct);
        var def = DocsStore.DefaultVersion(versions);
        // A version counts as known when it is the default, even if the stored list does not
        // contain it, or when some stored version has that exact name.
        var v = version ?? def;
        var known = v == def || versions.Any(x => x.Name == v);
        var tree = known
            ? (asAdmin
                ? await store.TreeAsync(locale, v, ct)
                : await store.VisibleTreeAsync(locale, v, ct))
            : DocTree.Build(Array.Empty<DocPage>());

        return new DocsView
        {
            Ctx = ctx,
            Store = store,
            Locale = locale,
            Version = v,
            DefaultVersion = def,
            Versions = versions,
            IsAdmin = asAdmin,
            Tree = tree,
        };
    }

    /// <summary>
    /// Turns a documentation path into the address of its page: an empty path is the home,
    /// an unknown one gives null.
    /// </summary>
    public string? Resolve(string path)
    {
        // Empty segments are dropped, so "a//b/" looks up ["a","b"], while "" or "/" return the
        // home address.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return Home;
        }

        var n = Tree.ByPath(parts);
        return n is null ? null : PageUrl(n);
    }

    /// <summary>
    /// The options for rendering Markdown: link resolution and the translated labels.
    /// </summary>
    public DocsMarkdown.Options MarkdownOptions => new()
    {
        ResolveDoc = Resolve,
        AlertTitle = kind => Ctx.T("docs.alert." + kind),
        CopyLabel = Ctx.T("docs.copy"),
        CopiedLabel = Ctx.T("docs.copied"),
    };

    /// <summary>
    /// Turns a chapter into its HTML. The result is cached per page and mode and reused
    /// until the page, the tree or the language changes.
    /// </summary>
    public RenderedDoc Render(DocPage p)
    {
        var key = (p.Id, IsAdmin);
        var stamp = (p.UpdatedAt, Tree.Revision, Locale);
        // A hit is used only when page timestamp, tree revision and locale all match. Pages
        // without a positive id always skip the cache, both here and when storing.
        if (p.Id > 0 && Drawn.TryGetValue(key, out var hit) && hit.Stamp == stamp)
        {
            return hit.Result;
        }

        // Only the exact format "html" takes the HTML path; every other value, including an empty
        // one, is rendered as Markdown.
        var rendered = p.Format == "html"
            ? DocsMarkdown.FromHtml(p.Body)
            : DocsMarkdown.Render(p.Body, MarkdownOptions);
        if (p.Id > 0)
        {
            // A crude size bound: once more than 20000 entries exist, the whole cache is emptied
            // before the new entry is added.
            if (Drawn.Count > 20000)
            {
                Drawn.Clear();
            }

            // Overwrites any stale entry for the same page and mode; if two requests render the
            // same page at once, the later write simply replaces the earlier one.
            Drawn[key] = (stamp, rendered);
        }

        return rendered;
    }
}
