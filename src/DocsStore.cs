/*
 * Stores handbook pages and release versions in shared tables and turns one locale and version's
 * pages into a cached tree. Every write ends by bumping the rev counter in the meta table.
 * CachedAsync compares that counter on each read, so a tree is rebuilt only after a write. Sibling
 * lookups for slugs, sort values and moves are scoped by parent, locale and version, and the root
 * level also blocks ReservedSlugs. Rows pass through From on the way out and Values on the way in,
 * which fill in defaults for format and timestamps.
 */
using System.Collections.Concurrent;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// Persistence layer for the handbook: the page tree, the version catalogue
/// and the cache revision the cached trees hang off.
///
/// The tables are global, so every query spells out the locale and, where
/// relevant, the version.
/// </summary>
internal sealed partial class DocsStore(IPluginData data)
{
    /// <summary>The GLOBAL tables, which all sites and versions share.</summary>
    public IDataTable Pages => data.Table("pages");
    public IDataTable Versions => data.Table("versions");
    private IDataTable Meta => data.Table("meta");

    /// <summary>
    /// Schema definition and only that: no writes, no queries.
    /// </summary>
    public static void Declare(IDataBuilder d)
    {
        d.Table("pages", t => t
            .Int("parent_id", true, "0").Text("slug", true, false, "").Text("title", true, false, "").Text("locale", true, false, "")
            // Which version a page belongs to. Empty only for rows from before
            // versioning; the first version that is added adopts them.
            .Text("version", true, false, "")
            // "md" or "html".
            .Text("format", true, false, "md")
            .Text("body", false, false, null).Text("summary", false, false, null).Text("icon", false, false, null)
            .Int("sort", true, "0").Bool("published", true, "1")
            // Links a page to its translations: every language of the same
            // article shares one key. Empty until EnsureGroupAsync gives the
            // page one.
            .Text("group_key", false, false, null)
            .Timestamp("created", false).Timestamp("updated", false)
            .Text("updated_by", false, false, null)
            // The tree is per locale and version, so siblings are looked up
            // by all three.
            .Index(new[] { "locale", "version", "parent_id" })
            .Index(new[] { "group_key" }));

        // The version catalogue, global like everything else here.
        d.Table("versions", t => t
            .Text("name", true, true, null)
            .Text("label", false, false, null)
            .Int("sort", true, "0").Bool("is_default", true, "0"));

        // Named counters. rev is bumped on every write and keys the cached
        // trees; pages are written in place rather than deleted, so there is
        // no table COUNT to hang it on.
        d.Table("meta", t => t
            .Text("name", true, true, null)
            .Int("value", true, "0"));
    }

    // ------- mapping ------------------------------------------------------

    public const int MaxDepth = 6; // from the root: a/b/c/d/e/f

    /// <summary>
    /// Any stored format other than html reads back as md, and missing timestamps become
    /// DateTime.MinValue, which Values later turns into the current time.
    /// </summary>
    public static DocPage From(DataRow r) => new()
    {
        Id = r.Id,
        ParentId = r.Int("parent_id"),
        Slug = r.Text("slug"),
        Title = r.Text("title"),
        Locale = r.Text("locale"),
        Version = r.Text("version"),
        Format = r.Text("format") == "html" ? "html" : "md",
        Body = r.Text("body"),
        Summary = r.Text("summary"),
        Icon = r.Text("icon"),
        Sort = r.Int("sort"),
        Published = r.Bool("published"),
        GroupKey = r.Text("group_key"),
        CreatedAt = r.Timestamp("created") ?? DateTime.MinValue,
        UpdatedAt = r.Timestamp("updated") ?? DateTime.MinValue,
        UpdatedBy = r.Text("updated_by")
    };

    /// <summary>
    /// A DateTime.MinValue timestamp is written as UtcNow, so a new page built without dates gets
    /// both stamped on insert.
    /// </summary>
    private static Dictionary<string, object?> Values(DocPage p) => new()
    {
        ["parent_id"] = p.ParentId,
        ["slug"] = p.Slug,
        ["title"] = p.Title,
        ["locale"] = p.Locale,
        ["version"] = p.Version,
        ["format"] = p.Format,
        ["body"] = p.Body,
        ["summary"] = p.Summary,
        ["icon"] = p.Icon,
        ["sort"] = p.Sort,
        ["published"] = p.Published,
        ["group_key"] = p.GroupKey,
        ["created"] = p.CreatedAt == DateTime.MinValue ? DateTime.UtcNow : p.CreatedAt,
        ["updated"] = p.UpdatedAt == DateTime.MinValue ? DateTime.UtcNow : p.UpdatedAt,
        ["updated_by"] = p.UpdatedBy
    };

    // ------- reads --------------------------------------------------------

    public async Task<DocPage?> GetAsync(long id, CancellationToken ct = default)
    {
        // Zero, the id SaveAsync treats as an unsaved page, and negative ids return null without a
        // query.
        if (id <= 0) return null;
        var r = await Pages.GetAsync(id, ct);
        return r is null ? null : From(r);
    }

    public async Task<IReadOnlyList<DocPage>> PagesOfAsync(string locale, string version, CancellationToken ct = default)
        => (await Pages.QueryAsync(DataQuery.Everything.Eq("locale", locale).Eq("version", version), ct))
            .Select(From).ToList();

    /// Every page of every locale and version.
    public async Task<IReadOnlyList<DocPage>> AllPagesAsync(CancellationToken ct = default)
        => (await Pages.QueryAsync(DataQuery.Everything, ct)).Select(From).ToList();

    /// <summary>
    /// Every page linked to one group, across locales and versions. Empty
    /// when there is no group.
    /// </summary>
    public async Task<IReadOnlyList<DocPage>> TranslationsAsync(string group, CancellationToken ct = default)
    {
        // A null or empty key returns an empty list without querying, so pages that were never
        // linked are not reported as translations of each other.
        if (string.IsNullOrEmpty(group)) return Array.Empty<DocPage>();
        return (await Pages.QueryAsync(DataQuery.Everything.Eq("group_key", group), ct))
            .Select(From).ToList();
    }

    /// <summary>
    /// Ordered by sort, then by name descending in ordinal order, so when two versions share a sort
    /// value 2.0 is listed before 1.0. DefaultVersion and DeleteVersionAsync rely on this order for
    /// their fallback.
    /// </summary>
    public async Task<IReadOnlyList<DocVersion>> VersionsAsync(CancellationToken ct = default)
        => (await Versions.QueryAsync(DataQuery.Everything, ct))
            .Select(r => new DocVersion(r.Id, r.Text("name"), r.Text("label"),
                r.Int("sort"), r.Bool("is_default")))
            .OrderBy(v => v.Sort).ThenByDescending(v => v.Name, StringComparer.Ordinal).ToList();

    /// <summary>The default version, else the first by sort; empty when there is none.</summary>
    public static string DefaultVersion(IReadOnlyList<DocVersion> versions)
        => versions.FirstOrDefault(v => v.IsDefault)?.Name ?? (versions.Count > 0 ? versions[0].Name : "");

    /// <summary>
    /// Reads 0 while no rev row exists, and CachedAsync never serves a cached entry at revision 0.
    /// </summary>
    public async Task<long> RevisionAsync(CancellationToken ct = default)
        => (await Meta.FindByAsync("name", "rev", ct))?.Int("value") ?? 0;

    /// <summary>
    /// Bumps the revision, which invalidates every cached tree.
    /// </summary>
    public async Task TouchAsync(CancellationToken ct = default)
        => await Meta.NextNumberAsync("rev", "name", "value", ct);

    /// <summary>
    /// The whole tree of one locale and version, cached per revision: an
    /// entry is served only while the revision it was built under is the
    /// live one.
    /// </summary>
    private sealed class Cached(long rev, DocTree tree)
    {
        public long Rev { get; } = rev;
        public DocTree Tree { get; } = tree;
        /// <summary>
        /// Filled lazily by VisibleTreeAsync and then reused for as long as this entry is served.
        /// </summary>
        public DocTree? Visible { get; set; }
    }

    /// <summary>
    /// Static, so every DocsStore instance shares one cache. The key joins locale and version with
    /// a newline, which keeps pairs such as (a, bc) and (ab, c) apart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Cached> Trees = new();

    /// <summary>The whole tree of one locale and version, cached per revision.</summary>
    public async Task<DocTree> TreeAsync(string locale, string version, CancellationToken ct = default)
        => (await CachedAsync(locale, version, ct)).Tree;

    /// Same cache entry as TreeAsync: a tree without drafts is returned
    /// as-is; one with drafts is filtered once and the result shared until
    /// the next edit bumps the revision.
    public async Task<DocTree> VisibleTreeAsync(string locale, string version, CancellationToken ct = default)
    {
        var e = await CachedAsync(locale, version, ct);
        // Filtering runs on the first call for an entry, and later calls return the stored result
        // until a new revision replaces the entry.
        return e.Visible ??= Visible(e.Tree);
    }

    private async Task<Cached> CachedAsync(string locale, string version, CancellationToken ct)
    {
        // The revision is read before the pages, so a write landing in between leaves the tree
        // stamped with the older revision and only causes one extra rebuild on the next call.
        var rev = await RevisionAsync(ct);
        var key = locale + "\n" + version;
        // A hit needs the same key, the live revision and a revision above zero; at revision 0
        // every call rebuilds from the table.
        if (Trees.TryGetValue(key, out var e) && e.Rev == rev && rev > 0) return e;
        var pages = await PagesOfAsync(locale, version, ct);
        var tree = DocTree.Build(pages);
        // The revision makes the entry self-expiring: a cached copy is served
        // only while the revision it was stored under is the live one. There
        // is never more than one entry per locale and version, so this cannot
        // grow.
        tree.Revision = rev;
        var fresh = new Cached(rev, tree);
        // A locale and version with no pages is not cached, and any old entry for it is dropped,
        // so an empty result is rebuilt on every call.
        if (pages.Count > 0) Trees[key] = fresh; else Trees.TryRemove(key, out _);
        return fresh;
    }

    /// <summary>
    /// Drops unpublished pages and everything beneath them. Trees that have
    /// no drafts skip the rebuild.
    /// </summary>
    public static DocTree Visible(DocTree tree)
    {
        // When every page is published the same instance is returned, which is the tree TreeAsync
        // caches.
        if (tree.Flat.All(n => n.Page.Published)) return tree;
        // A page survives only if it and all its ancestors are published. For example, a published
        // page under a draft parent is dropped along with that parent.
        var filtered = DocTree.Build(tree.Flat
            .Where(n => n.Page.Published && n.Ancestors().All(a => a.Page.Published))
            .Select(n => n.Page));
        filtered.Revision = tree.Revision;
        return filtered;
    }

    /// <summary>
    /// Picks a slug that is free under this parent, appending a counter when
    /// it is taken. Siblings only: /pfad/a and /pfad/b may both be "index",
    /// and that is the whole point of nesting. What still cannot be taken at
    /// the top level is a name the portal reserves. Locale and version scope
    /// the check, so de/index and en/index coexist.
    /// </summary>
    public async Task<string> FreeSlugAsync(string wanted, long parentId, string locale, string version,
        long selfId, CancellationToken ct = default)
    {
        // The slug is normalised, falls back to a fixed default when nothing is left, and is cut
        // to 80 characters, with any dash exposed by the cut trimmed off.
        var slug = PluginText.Slugify(wanted);
        if (slug.Length == 0) slug = "seite";
        if (slug.Length > 80) slug = slug[..80].Trim('-');

        // selfId excludes the page being renamed, so a page keeps its own slug instead of being
        // bumped to a numbered one. The set ignores case, so Intro and intro clash.
        var taken = (await Pages.QueryAsync(DataQuery.Everything.Eq("parent_id", parentId)
                .Eq("locale", locale).Eq("version", version), ct))
            .Where(r => r.Id != selfId).Select(r => r.Text("slug")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (parentId == 0) foreach (var r in ReservedSlugs) taken.Add(r);

        // Counting starts at 2: with intro and intro-2 taken, the loop tries intro, then intro-2,
        // and returns intro-3. The number is formatted with the invariant culture, so the slug
        // does not depend on the server culture.
        var candidate = slug; var n = 2;
        while (taken.Contains(candidate)) candidate = slug + "-" + n++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return candidate;
    }

    // ------- writes -------------------------------------------------------

    /// <summary>
    /// Creates or updates. CreatedAt is preserved on update; UpdatedAt is set
    /// to now, and the author is whatever the caller sets it to, which keeps
    /// this store free of any notion of who is logged in.
    /// </summary>
    public async Task<long> SaveAsync(DocPage p, CancellationToken ct = default)
    {
        // UpdatedAt is always stamped here, whatever the caller set, before the page is mapped to
        // column values.
        var values = Values(p with { UpdatedAt = DateTime.UtcNow });
        if (p.Id == 0)
        {
            var id = await Pages.InsertAsync(values, ct);
            // Every write path bumps the revision after the row is written, so the cached trees of
            // every locale and version rebuild on their next read.
            await TouchAsync(ct);
            return id;
        }

        values.Remove("created"); // Values() falls back to now, which would reset every edit
        await Pages.UpdateAsync(p.Id, values, ct);
        await TouchAsync(ct);
        return p.Id;
    }

    /// <summary>
    /// The subpages do not disappear with their parent: they move up a level,
    /// renamed where their slug is already taken there.
    /// </summary>
    public async Task DeleteAsync(DocPage p, CancellationToken ct = default)
    {
        // Children are read before the parent row is deleted and ordered by sort, so on a slug
        // clash between them the earlier sibling keeps its name.
        var kids = (await Pages.QueryAsync(DataQuery.Everything.Eq("parent_id", p.Id), ct))
            .Select(From).OrderBy(k => k.Sort).ToList();

        // The parent row goes first, so its own slug is free again and a child with the same slug
        // can take it over one level up.
        await Pages.DeleteAsync(p.Id, ct);

        var onLevel = await Pages.QueryAsync(DataQuery.Everything.Eq("parent_id", p.ParentId)
            .Eq("locale", p.Locale).Eq("version", p.Version), ct);
        var taken = onLevel.Select(r => r.Text("slug")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (p.ParentId == 0) foreach (var r in ReservedSlugs) taken.Add(r);

        // Each child keeps its sort value and moves under the deleted page's parent. For example,
        // deleting guide, whose child is index, on a level that already has an index renames the
        // child to index-2.
        foreach (var k in kids)
        {
            var values = new Dictionary<string, object?> { ["parent_id"] = p.ParentId };
            if (taken.Contains(k.Slug))
                values["slug"] = await FreeSlugAsync(k.Slug, p.ParentId, p.Locale, p.Version, k.Id, ct);
            // The slug the child ends up with is recorded, so a later child with the same slug is
            // renamed instead of clashing with this one.
            taken.Add(values.TryGetValue("slug", out var s) ? (string)s! : k.Slug);
            await Pages.UpdateAsync(k.Id, values, ct);
        }
        await TouchAsync(ct);
    }

    /// <summary>
    /// Swaps the page with its neighbour on the same level and rewrites the
    /// whole level so the spacing stays 10 and a second move cannot be tied.
    /// The level is looked at in ONE version only — switching one must not
    /// renumber it.
    /// </summary>
    public async Task MoveAsync(DocPage p, int direction, CancellationToken ct = default)
    {
        var tree = DocTree.Build(await PagesOfAsync(p.Locale, p.Version, ct));
        var node = tree.Find(p.Id);
        // A page missing from its locale and version tree, such as one already deleted, leaves the
        // order untouched.
        if (node is null) return;

        var siblings = (node.Parent?.Children ?? tree.Roots.ToList()).Select(n => n.Page).ToList();
        var i = siblings.FindIndex(s => s.Id == p.Id);
        // Math.Sign turns any direction into a single step: negative moves towards the start and
        // positive towards the end. Zero makes j equal i, so the level is only renumbered.
        var j = i + Math.Sign(direction);
        if (i < 0 || j < 0 || j >= siblings.Count) return;

        (siblings[i], siblings[j]) = (siblings[j], siblings[i]);
        // Every sibling is rewritten to 10, 20, 30 and so on. With three siblings and the third
        // moved up, the old second page ends at 30 and the moved one at 20.
        for (var k = 0; k < siblings.Count; k++)
            await Pages.UpdateAsync(siblings[k].Id, new Dictionary<string, object?> { ["sort"] = (k + 1L) * 10 }, ct);
        await TouchAsync(ct);
    }

    public async Task<long> NextSortAsync(long parentId, string locale, string version, CancellationToken ct = default)
    {
        var siblings = await Pages.QueryAsync(DataQuery.Everything.Eq("parent_id", parentId).Eq("locale", locale).Eq("version", version), ct);
        // New pages go last: a level whose highest sort is 30 gives 40, and an empty level starts
        // at 10.
        return siblings.Count == 0 ? 10 : siblings.Max(r => r.Int("sort")) + 10;
    }

    /// <summary>The page's group key, given a fresh one first if it has none.</summary>
    public async Task<string> EnsureGroupAsync(DocPage p, CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(p.GroupKey)) return p.GroupKey;
        // The first twelve hex digits of a new Guid form the key, the same form CopyVersionAsync
        // uses for copied groups.
        var group = Guid.NewGuid().ToString("N")[..12];
        // Only the stored row changes; the passed page object keeps its empty key, so callers must
        // use the returned value.
        await Pages.UpdateAsync(p.Id, new Dictionary<string, object?> { ["group_key"] = group }, ct);
        await TouchAsync(ct);
        return group;
    }

}
