/*
 * Registers the docs' page operations twice: once as operations that answer with a status, a
 * message and an undo command, and once as HTTP API routes that answer with JSON and a status
 * code. Both paths share ListAsync, ReadAsync, UpsertAsync and DeleteAsync. These never throw for
 * a handled failure; they return an {error,status} object, which Op or Json then translates. Each
 * call resolves its language and version through ScopeAsync and reads a fresh tree from a new
 * DocsStore over ctx.Data. Nothing is kept between calls except the DocsBatch that one PUT shares
 * across its pages. The undo commands carry the page state captured before a change, and
 * RestoreOpAsync and RemoveOpAsync replay it.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// The docs' operations and API routes. Pages are addressed by their PATH (slugs joined with <c>/</c>). The site's
/// language and version are arguments, because the docs exist once per language and version. Every change an
/// operation makes answers with an undo command.
/// </summary>
internal static class DocsOps
{
    /// <summary>
    /// Each spec pairs an operation name with a German description and an example argument object;
    /// the same name is what Register binds a handler to, and what an undo command's "name" refers
    /// to.
    /// </summary>
    public static readonly PluginOperationSpec List = new("page.list",
        "Die Doku-Seiten einer Sprache und Version als Baum in Lesereihenfolge: id, Pfad, Titel, veröffentlicht, Tiefe, Kurztext, Adresse.",
        "{\"locale\":\"de\",\"version\":\"\"}", false, false, false);

    public static readonly PluginOperationSpec Read = new("page.read",
        "Eine Doku-Seite mit ihrem Markdown-Text lesen, nach Pfad (und Sprache/Version) oder id.",
        "{\"path\":\"installation/docker\",\"locale\":\"de\"}", false, false, false);

    public static readonly PluginOperationSpec Upsert = new("page.upsert",
        "Legt die Doku-Seite unter einem Pfad (Slugs mit '/' verbunden) an oder ändert sie. Der Elternpfad muss existieren; ein Pfad aus einem Teil ist ein Bereich. body ist Markdown (## Überschriften, ```Code```, Tabellen, > [!NOTE]-Kästen, [Text](doc:anderer/pfad) als Link zwischen Seiten); mit format \"html\" formatierter Text. Optional: summary, icon (Tabler-Name), sort, published (eine NEUE Seite ist sofort öffentlich, außer mit published: false), locale, version, translationOf (Pfad derselben Seite in der Standardsprache; verknüpft eine Seite, die noch keine Übersetzung ist). Nicht genannte Felder bleiben. Der Pfad benennt die Seite: verschieben oder umbenennen geht nur im Backoffice.",
        "{\"path\":\"installation/docker\",\"title\":\"Docker\",\"summary\":\"Im Container starten.\",\"body\":\"## Start\\n\\n```bash\\ndocker compose up -d\\n```\",\"sort\":20,\"published\":true,\"locale\":\"de\"}",
        true, false, false);

    public static readonly PluginOperationSpec Delete = new("page.delete",
        "Löscht eine Doku-Seite nach Pfad oder id; ihre Unterseiten rücken eine Ebene auf (Rückgängig stellt sie wieder her).",
        "{\"path\":\"installation/docker\",\"locale\":\"de\"}", true, false, false);

    public static readonly PluginOperationSpec VersionList = new("version.list", "Die Versionen der Doku (leer, solange sie keine hat).",
        "{}", false, false, false);

    // The undo commands the answers of the operations above hand back.
    public static readonly PluginOperationSpec PageRestore = new("page.restore",
        "Stellt eine Doku-Seite wieder her, wie sie vor einer Änderung oder dem Löschen war (Rückgängig).", "{}", true, false, true);
    public static readonly PluginOperationSpec PageRemove = new("page.remove",
        "Entfernt eine eben angelegte Doku-Seite (Rückgängig).", "{}", true, false, true);

    /// <summary>
    /// Binds every spec to its handler and then declares the API routes; the operation handlers and
    /// the routes call the same core methods, so a rule added there holds for both.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // The lambda turns the list's answer into a message that counts the pages, e.g. "12
        // Seite(n)"; a scope error skips the lambda, because Op answers "failed" first.
        b.Operation(List, async (ctx, args, ct) => Op(await ListAsync(ctx, args as JsonObject, ct),
            d => $"{(d["pages"] as JsonArray)?.Count ?? 0} Seite(n)"));
        b.Operation(Read, async (ctx, args, ct) => Op(await ReadAsync(ctx, args as JsonObject, ct),
            d => d["title"]?.GetValue<string>() ?? ""));
        // A missing or non-object argument becomes an empty object, so UpsertOpAsync never sees
        // null; the empty path then fails with "A path is needed".
        b.Operation(Upsert, (ctx, args, ct) => UpsertOpAsync(ctx, args as JsonObject ?? new(), ct));
        b.Operation(Delete, (ctx, args, ct) => DeleteOpAsync(ctx, args as JsonObject, ct));
        b.Operation(VersionList, async (ctx, _, ct) => Op(await VersionsJsonAsync(ctx, ct),
            d => $"{(d["versions"] as JsonArray)?.Count ?? 0} Version(en)"));
        // These two are only reached through the undo commands that UpsertOpAsync and
        // DeleteOpAsync hand back, and they read the exact argument shapes those methods build.
        b.Operation(PageRestore, (ctx, args, ct) => RestoreOpAsync(ctx, args as JsonObject, ct));
        b.Operation(PageRemove, (ctx, args, ct) => RemoveOpAsync(ctx, args as JsonObject, ct));

        // The route options are records copied with `with` per route, so each route's Summary and
        // Example stay its own and these two bases are not changed.
        var read = new ApiRouteOptions { Access = ApiAccess.Read };
        var write = new ApiRouteOptions { Access = ApiAccess.Write };

        b.Api("GET", "pages", async (ctx, ct) => Json(await ListAsync(ctx, QueryArgs(ctx), ct)),
            read with { Summary = "Seiten einer Sprache/Version als Baum · pages of a language/version as a tree (?locale=de&version=)" });

        // The route's {id} goes in as the "id" argument; a non-numeric id fails the parse in
        // FindAsync, falls through to the path lookup with an empty path, and answers 400 "A path
        // or an id is needed.".
        b.Api("GET", "pages/{id}", async (ctx, ct) => Json(await ReadAsync(ctx, new JsonObject { ["id"] = ctx.Request.R("id") }, ct)),
            read with { Summary = "Eine Seite mit Markdown · one page with its Markdown" });

        // Creates or changes a page by its PATH; the body is Markdown (headings, code fences, tables, > [!NOTE] callouts,
        // [links](doc:other/page)) or formatted text with "format": "html". Accepts one page or {"pages":[…]}; a batch
        // runs in order and one failure is answered, not thrown.
        b.Api("PUT", "pages", PutAsync,
            write with { Summary = "Seite(n) anlegen oder ändern, nach Pfad · create or update page(s) by path; body: one page or {\"pages\":[…]} (≤ 500, top down)",
                Example = "{\"pages\":[{\"path\":\"start\",\"title\":\"Erste Schritte\",\"body\":\"## …\"},{\"path\":\"start/installation\",\"title\":\"Installation\",\"body\":\"…\"}]}" });

        b.Api("DELETE", "pages/{id}", async (ctx, ct) => Json(await DeleteAsync(ctx, new JsonObject { ["id"] = ctx.Request.R("id") }, ct)),
            write with { Summary = "Seite löschen, Unterseiten rücken auf · delete a page, its sub-pages move up" });

        b.Api("GET", "versions", async (ctx, ct) => Json(await VersionsJsonAsync(ctx, ct)),
            read with { Summary = "Versionen · versions" });
    }

    /// <summary>Maps an operation's answer to an API result: an {error,status} object becomes a real HTTP status.</summary>
    private static PluginResult Json(JsonNode node) =>
        node is JsonObject o && o["error"] is JsonNode
            ? PluginResult.Json(o, o["status"]?.GetValue<int>() ?? 400)
            : PluginResult.Json(node, 200);

    /// <summary>Turns an API request's query into an operation's argument node.</summary>
    private static JsonObject QueryArgs(IPluginContext ctx) =>
        new() { ["locale"] = ctx.Request.Q("locale"), ["version"] = ctx.Request.Q("version") };

    /// <summary>A handled failure as an answer: an <c>error</c> and the HTTP <c>status</c> it should be.</summary>
    private static JsonObject Error(string text, int status = 400) =>
        new() { ["error"] = text, ["status"] = status };

    /// <summary>A string argument, whether sent as text or as a number.</summary>
    private static string Str(JsonObject? a, string key) =>
        a?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : a?[key] is JsonValue w ? w.ToJsonString().Trim('"') : "";

    /// <summary>The language/version scope of a call: omitted means the site's default language and its default version.</summary>
    private static async Task<(string Locale, string Version, IReadOnlyList<DocVersion> Versions, JsonObject? Error)> ScopeAsync(
        IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        // The version list is read first because both the check of a named version and the default
        // version come from it, and callers reuse it to build addresses.
        var versions = await new DocsStore(ctx.Data).VersionsAsync(ct);
        // Locale codes are compared lower-case, so "DE" and "de" name the same scope.
        var locale = Str(a, "locale").Trim().ToLowerInvariant();
        if (locale.Length == 0) locale = DocsUrls.Default(ctx);
        // An unpublished language is refused before the version is looked at, and the locale is
        // still returned so callers can report it.
        if (!DocsUrls.Publishes(ctx, locale))
            return (locale, "", versions, Error($"The site does not publish in '{locale}'."));
        var version = Str(a, "version").Trim();
        // Only an empty version falls back to the default; a named one must match a listed Name
        // exactly (ordinal ==), so with no versions at all any non-empty version is refused.
        if (version.Length == 0) version = DocsStore.DefaultVersion(versions);
        else if (!versions.Any(v => v.Name == version)) return (locale, version, versions, Error($"There is no version '{version}'."));
        return (locale, version, versions, null);
    }

    /// <summary>
    /// The fields shared by the list entries and the single-page answer; ReadAsync adds to this
    /// object, so a field added here appears in both.
    /// </summary>
    private static JsonObject Summary(IPluginContext ctx, DocNode n, string locale, string version, string defVersion) => new()
    {
        ["id"] = n.Page.Id,
        ["path"] = n.Path,
        ["title"] = n.Page.Title,
        ["depth"] = n.Depth,
        ["published"] = n.Page.Published,
        ["sort"] = n.Page.Sort,
        ["summary"] = n.Page.Summary,
        ["url"] = DocsUrls.Page(ctx, locale, version, defVersion, n.Path),
        ["updated"] = n.Page.UpdatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>The pages of a language and version as a depth-first tree, in reading order.</summary>
    public static async Task<JsonNode> ListAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        // Any scope error is the whole answer, with its 400 status, before the tree is read.
        var (locale, version, versions, error) = await ScopeAsync(ctx, a, ct);
        if (error != null) return error;
        // tree.Flat supplies the depth-first reading order the list promises; the entries are
        // emitted in that order without re-sorting.
        var tree = await new DocsStore(ctx.Data).TreeAsync(locale, version, ct);
        // The default version goes into every address so DocsUrls.Page can build the address of
        // pages in the default version differently from the others.
        var def = DocsStore.DefaultVersion(versions);
        return new JsonObject { ["locale"] = locale, ["version"] = version,
            ["pages"] = new JsonArray(tree.Flat.Select(n => (JsonNode?)Summary(ctx, n, locale, version, def)).ToArray()) };
    }

    /// <summary>The page a call names: by every slug of its path within the given scope, or by its id.</summary>
    private static async Task<(DocNode? Node, string Locale, string Version, string Default, JsonObject? Error)> FindAsync(
        IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        var store = new DocsStore(ctx.Data);
        // NumberStyles.None accepts digits only, so "-3", " 7" or "7.0" fail and fall back to the
        // path; together with id > 0 this leaves 0 to mean "not given".
        if (long.TryParse(Str(a, "id"), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0)
        {
            // An id lookup ignores any locale or version argument: the scope is taken from the
            // stored page itself.
            var p = await store.GetAsync(id, ct);
            if (p is null) return (null, "", "", "", Error("No such page.", 404));
            var vs = await store.VersionsAsync(ct);
            // The page's own tree is loaded so the answer carries its path, depth and children; if
            // Find returns null, callers answer 404 through their null check.
            var t = await store.TreeAsync(p.Locale, p.Version, ct);
            return (t.Find(id), p.Locale, p.Version, DocsStore.DefaultVersion(vs), null);
        }
        var (locale, version, versions, error) = await ScopeAsync(ctx, a, ct);
        if (error != null) return (null, locale, version, "", error);
        // The path is only read when no usable id was given; "a//b/" splits to two segments
        // because empty and blank parts are dropped.
        var segs = Segments(Str(a, "path"));
        if (segs.Count == 0) return (null, locale, version, "", Error("A path or an id is needed."));
        // ByPath walks the slugs from the top of the chosen scope's tree, so the same path can
        // name different pages in different languages or versions.
        var node = (await store.TreeAsync(locale, version, ct)).ByPath(segs);
        return node is null
            ? (null, locale, version, "", Error($"No page at '{string.Join("/", segs)}'.", 404))
            : (node, locale, version, DocsStore.DefaultVersion(versions), null);
    }

    /// <summary>A path argument into its slugs, each taken apart the way a slug is made.</summary>
    private static List<string> Segments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(PluginText.Slugify).ToList();

    /// <summary>One page with its Markdown text and its children's paths.</summary>
    public static async Task<JsonNode> ReadAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        // A null node without an error (an id whose page is missing from its tree) is answered as
        // 404 as well.
        var (node, locale, version, def, error) = await FindAsync(ctx, a, ct);
        if (error != null || node is null) return error ?? Error("No such page.", 404);
        var o = Summary(ctx, node, locale, version, def);
        o["locale"] = locale;
        o["version"] = version;
        o["format"] = node.Page.Format;
        o["icon"] = node.Page.Icon;
        o["body"] = node.Page.Body;
        // Children are listed by path only; a caller reads each child with a further call.
        o["children"] = new JsonArray(node.Children.Select(c => (JsonNode?)c.Path).ToArray());
        return o;
    }

    /// <summary>Creates or changes the page at a path, checking the parent's existence and every slug. With a
    /// <paramref name="batch"/> the trees are read from it, so the pages this batch wrote earlier are seen.</summary>
    public static async Task<JsonObject> UpsertAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct,
        string? by = null, DocsBatch? batch = null)
    {
        // The scope is checked before the path, so an unpublished language is reported even when
        // the path is also bad.
        var (locale, version, versions, error) = await ScopeAsync(ctx, a, ct);
        if (error != null) return error;
        // An API caller is named for the version history ("api:<name>").
        by ??= ctx.Request.ApiCaller.Length > 0 ? "api:" + ctx.Request.ApiCaller : "api";
        // Each segment is slugified; a segment that slugifies to nothing is rejected on the next
        // line rather than silently dropped.
        var segs = Segments(Str(a, "path"));
        if (segs.Count == 0 || segs.Any(s => s.Length == 0))
            return Error("A path is needed (slugs joined by '/').");
        // Depth is counted in segments: "a/b/c/d/e/f" is accepted, a seventh segment is refused.
        if (segs.Count > DocsStore.MaxDepth)
            return Error("A page may sit at most 6 levels deep.");
        // Only the first segment is checked, because only a top-level slug shares the docs' own
        // addresses.
        if (DocsStore.ReservedSlugs.Contains(segs[0]))
            return Error($"'{segs[0]}' is an address of the docs themselves and cannot be a section.");

        var store = new DocsStore(ctx.Data);
        // In a batch the tree comes from the batch, which has been told of every page saved
        // earlier in it, so "start" written first makes "start/installation" find its parent.
        var tree = batch is null ? await store.TreeAsync(locale, version, ct)
            : await batch.TreeAsync(store, locale, version, ct);
        // A one-segment path has no parent and becomes a section at the top, stored with ParentId
        // 0.
        var parent = segs.Count == 1 ? null
            : tree.ByPath(segs.Take(segs.Count - 1).ToList());
        // 409 signals an order problem: the parent must be written first, in the same batch or
        // before.
        if (segs.Count > 1 && parent is null)
            return Error($"The parent '{string.Join("/", segs.Take(segs.Count - 1))}' does not exist yet — write it first.", 409);

        // The existing page decides create or change; a change only needs the fields it sends.
        var existing = tree.ByPath(segs);
        var title = Str(a, "title").Trim();
        if (existing is null && title.Length == 0) return Error("A new page needs a title.");

        // `a!` holds here because a null argument gives an empty path and returns above; a sent
        // format is "html" only when exactly "html", anything else is stored as "md".
        var format = a!.ContainsKey("format") ? (Str(a, "format") == "html" ? "html" : "md") : existing?.Page.Format ?? "md";
        var body = a.ContainsKey("body") ? Str(a, "body") : existing?.Page.Body ?? "";
        // Sanitizing also runs over a kept body when the page stays html, so every html body is
        // passed through Sanitize on each save.
        if (format == "html") body = DocsUrls.Sanitize(ctx, body);

        // Locale, version, parent and slug are set only for a new page; an existing page keeps its
        // own, which is why a path cannot move or rename a page.
        var p = (existing?.Page ?? new DocPage { Locale = locale, Version = version,
            ParentId = parent?.Page.Id ?? 0, Slug = segs[^1] }) with { Format = format, Body = body, UpdatedBy = by };
        // An empty title leaves an existing title unchanged; a longer title is cut to its first
        // 200 characters.
        if (title.Length > 0) p = p with { Title = title.Length > 200 ? title[..200] : title };
        if (a.ContainsKey("summary")) p = p with { Summary = Str(a, "summary").Trim() };
        if (a.ContainsKey("icon")) p = p with { Icon = DocsHtml.Icon(Str(a, "icon")) };
        // Only a JSON boolean changes the flag; a string "false" is ignored, and a new page keeps
        // whatever Published the DocPage defaults to.
        if (a["published"] is JsonValue published && published.TryGetValue<bool>(out var flag)) p = p with { Published = flag };
        // Sort is read with Str, so 20 and "20" both work; an unparsable or absent sort keeps an
        // existing page's value and gives a new page NextSortAsync's value under its parent.
        if (long.TryParse(Str(a, "sort"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var sort)) p = p with { Sort = sort };
        else if (existing is null) p = p with { Sort = await store.NextSortAsync(p.ParentId, locale, version, ct) };

        // The translation relation, checked before the page is written: a translation names its original by the path
        // it has in the site's default language, and both share a group id. A page that already has a group is left alone.
        var translationOf = Str(a, "translationOf").Trim();
        // Only an ungrouped page is linked; the check runs before SaveAsync, so a failed link
        // writes nothing.
        if (translationOf.Length > 0 && p.GroupKey.Length == 0)
        {
            var defaultLocale = DocsUrls.Default(ctx);
            // The original is looked up in the same version as the translation but in the site's
            // default language.
            var defaultTree = batch is null ? await store.TreeAsync(defaultLocale, version, ct)
                : await batch.TreeAsync(store, defaultLocale, version, ct);
            var original = defaultTree.ByPath(Segments(translationOf));
            if (original is null)
                return Error($"No page '{translationOf}' in '{defaultLocale}' to link the translation to.", 409);
            // This catches a call whose own locale is the default language, where the
            // "translation" would sit in the same language as its original.
            if (original.Page.Locale == locale)
                return Error("A translation needs another language than its original.");
            var group = await store.EnsureGroupAsync(original.Page, ct);
            // The batch is told of the original's new group key, so a later page in the same batch
            // that reads the default-language tree sees the group.
            batch?.Saved(original.Page with { GroupKey = group });
            var taken = await store.TranslationsAsync(group, ct);
            // The page being written is excluded by id, so re-linking a page already counted in
            // the group is not refused.
            if (taken.Any(t => t.Locale == locale && t.Version == version && t.Id != p.Id))
                return Error($"'{translationOf}' already has a translation in '{locale}'.", 409);
            p = p with { GroupKey = group };
        }

        // The id returned by SaveAsync is used rather than p.Id, since a new page has its id only
        // after it is saved.
        var id = await store.SaveAsync(p, ct);
        batch?.Saved(p with { Id = id });
        var defVersion = DocsStore.DefaultVersion(versions);
        var path = string.Join("/", segs);
        // "created" is derived from the lookup before the save, not from the store.
        return new JsonObject { ["ok"] = true, ["id"] = id, ["path"] = path, ["created"] = existing is null,
            ["url"] = DocsUrls.Page(ctx, locale, version, defVersion, path) };
    }

    /// <summary>The PUT route: one page, or a batch of pages written in order with each failure answered.</summary>
    private static async Task<PluginResult> PutAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Three shapes are accepted: {"pages":[…]}, one page object, or a bare array of page
        // objects; entries that are not objects are dropped.
        var json = ctx.Request.Json();
        var items = json is JsonObject wrapper && wrapper["pages"] is JsonArray pages ? pages.OfType<JsonObject>().ToList()
            : json is JsonObject one ? new List<JsonObject> { one }
            : json is JsonArray list ? list.OfType<JsonObject>().ToList()
            : null;
        if (items is null || items.Count == 0)
            return PluginResult.Json(Error("Send one page or {\"pages\":[…]}."), 400);
        // The limit counts the object entries, after non-objects are dropped.
        if (items.Count > 500)
            return PluginResult.Json(Error("At most 500 pages per call."), 400);
        // Only a lone object without "pages" takes the single path with its real HTTP status;
        // {"pages":[one]} and a one-item bare array still get the batch answer.
        if (items.Count == 1 && json is JsonObject single && single["pages"] is null)
            return Json(await UpsertAsync(ctx, single, ct));

        var results = new JsonArray();
        var failed = 0;
        var batch = new DocsBatch();
        // Pages run in order and a failure does not stop the loop, so a child whose parent failed
        // earlier fails in turn with 409.
        foreach (var item in items)
        {
            var r = await UpsertAsync(ctx, item, ct, null, batch);
            if (r["error"] != null)
            {
                failed++;
                // The sent path is copied into the failed result so the caller can tell which
                // entry it was.
                r["path"] = Str(item, "path");
            }
            results.Add(r);
        }
        // The batch always answers 200; success or failure is read from "ok" and "failed", e.g. 3
        // pages with 1 failure give ok false, failed 1.
        return PluginResult.Json(new JsonObject { ["ok"] = failed == 0, ["failed"] = failed, ["results"] = results }, 200);
    }

    /// <summary>
    /// The API's delete: finds the page like ReadAsync does and removes it, returning no undo
    /// command.
    /// </summary>
    public static async Task<JsonNode> DeleteAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        var (node, _, _, _, error) = await FindAsync(ctx, a, ct);
        if (error != null || node is null) return error ?? Error("No such page.", 404);
        // Only the page itself is passed on; what happens to its sub-pages is left to
        // DocsStore.DeleteAsync.
        await new DocsStore(ctx.Data).DeleteAsync(node.Page, ct);
        return new JsonObject { ["ok"] = true, ["deleted"] = node.Path };
    }

    /// <summary>
    /// Lists every version with its name, label and default flag, in the order VersionsAsync
    /// returns them.
    /// </summary>
    public static async Task<JsonNode> VersionsJsonAsync(IPluginContext ctx, CancellationToken ct) => new JsonObject
    {
        ["versions"] = new JsonArray((await new DocsStore(ctx.Data).VersionsAsync(ct)).Select(v => (JsonNode?)new JsonObject
        { ["name"] = v.Name, ["label"] = v.Label, ["default"] = v.IsDefault }).ToArray())
    };

    /// <summary>An operation's answer: a status and a message, optionally the data and the undo command that reverts
    /// the change.</summary>
    private static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        // "data" and "undo" are added only when given, so a failed answer carries just status and
        // message.
        var body = new JsonObject { ["status"] = status, ["message"] = message };
        if (data != null) body["data"] = data;
        if (undo != null) body["undo"] = undo;
        return body;
    }

    /// <summary>An undo command: where it is dispatched and its arguments.</summary>
    private static JsonObject Undo(string name, JsonNode args) => new() { ["name"] = name, ["args"] = args };

    /// <summary>Maps an operation's answer to a result: one with "error" becomes one signaling failure.</summary>
    private static JsonObject Op(JsonNode? answer, Func<JsonObject, string> message) =>
        answer is not JsonObject o ? Answer("failed", "Keine Antwort.")
        : o["error"] is JsonNode e ? Answer("failed", e.GetValue<string>())
        : Answer("applied", message(o), o.DeepClone());

    // A page as a state the undo command hands back to restore it as it was; its ids travel with it.
    private static JsonObject PageJson(DocPage p) => new()
    {
        ["id"] = p.Id, ["parentId"] = p.ParentId, ["slug"] = p.Slug, ["title"] = p.Title,
        ["locale"] = p.Locale, ["version"] = p.Version, ["format"] = p.Format, ["body"] = p.Body,
        ["summary"] = p.Summary, ["icon"] = p.Icon, ["sort"] = p.Sort, ["published"] = p.Published,
        ["groupKey"] = p.GroupKey,
        ["created"] = p.CreatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture), ["updatedBy"] = p.UpdatedBy
    };

    /// <summary>The page an undo command hands back.</summary>
    private static DocPage? PageFrom(JsonNode? n)
    {
        // Anything but an object yields null, which RestoreOpAsync answers as "page fehlt.".
        if (n is not JsonObject o) return null;
        // Numbers are read as long first and then as int, so an id sent either way comes back; a
        // missing or non-numeric field becomes 0.
        long L(string k) => o[k] is JsonValue v && v.TryGetValue<long>(out var l) ? l : o[k] is JsonValue w && w.TryGetValue<int>(out var i) ? i : 0;
        string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        // Published is true only for a JSON true, format falls back to "md" for anything but
        // "html", and a missing or unparsable creation time becomes DateTime.MinValue, which
        // RestoreOpAsync reads as "no time to match".
        return new DocPage
        {
            Id = L("id"), ParentId = L("parentId"), Slug = S("slug"), Title = S("title"),
            Locale = S("locale"), Version = S("version"), Format = S("format") == "html" ? "html" : "md", Body = S("body"),
            Summary = S("summary"), Icon = S("icon"), Sort = L("sort"), Published = o["published"] is JsonValue v && v.TryGetValue<bool>(out var b) && b,
            GroupKey = S("groupKey"), UpdatedBy = S("updatedBy"),
            CreatedAt = DateTime.TryParse(S("created"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var c) ? c : DateTime.MinValue,
        };
    }

    /// <summary>
    /// Captures the page's state before UpsertAsync runs, so its undo can remove a new page or
    /// restore a changed one.
    /// </summary>
    private static async Task<JsonNode> UpsertOpAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // Undo needs to know whether the page existed: a new page is one undo step to remove, a changed one
        // restores the complete state it had until now.
        DocPage? before = null;
        // With a scope error or an empty path, before stays null; UpsertAsync then fails for the
        // same reason, so no undo is handed back.
        var (locale, version, _, error) = await ScopeAsync(ctx, a, ct);
        var segs = Segments(Str(a, "path"));
        if (error == null && segs.Count > 0)
            before = (await new DocsStore(ctx.Data).TreeAsync(locale, version, ct)).ByPath(segs)?.Page;

        var r = await UpsertAsync(ctx, a, ct);
        if (r["error"] is JsonNode failure) return Answer("failed", failure.GetValue<string>());
        // An answer without "error" always holds an id, set from SaveAsync's result.
        var id = r["id"]!.GetValue<long>();
        var path = r["path"]?.GetValue<string>() ?? "";
        // The stored creation time is read back for a new page so page.remove can still recognize
        // the page by path and time if the id no longer finds it.
        var created = before is null && await new DocsStore(ctx.Data).GetAsync(id, ct) is { } made
            ? made.CreatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture) : "";
        return before is null
            ? Answer("applied", $"Seite „{path}“ angelegt.", r.DeepClone(), Undo("page.remove",
                new JsonObject { ["id"] = id, ["path"] = path, ["locale"] = locale, ["version"] = version, ["created"] = created }))
            : Answer("applied", $"Seite „{path}“ geändert.", r.DeepClone(), Undo("page.restore", new JsonObject { ["page"] = PageJson(before) }));
    }

    /// <summary>
    /// Deletes like DeleteAsync, but keeps the page and its direct children from the tree read
    /// before the deletion, so the undo can rebuild them.
    /// </summary>
    private static async Task<JsonNode> DeleteOpAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        var (node, _, _, _, error) = await FindAsync(ctx, a, ct);
        if (error != null || node is null) return Answer("failed", error?["error"]?.GetValue<string>() ?? "Keine solche Seite.");
        // The node was read before the store changes anything, so its Page and Children still hold
        // the pre-delete state used below.
        await new DocsStore(ctx.Data).DeleteAsync(node.Page, ct);
        // The state the undo needs: the page itself and its sub-pages with the slugs they had.
        return Answer("applied", $"Seite „{node.Path}“ gelöscht.", new JsonObject { ["deleted"] = node.Path },
            Undo("page.restore", new JsonObject { ["page"] = PageJson(node.Page),
                ["children"] = new JsonArray(node.Children.Select(c => (JsonNode?)c.Page.Id).ToArray()),
                ["slugs"] = new JsonArray(node.Children.Select(c => (JsonNode?)c.Page.Slug).ToArray()) }));
    }

    /// <summary>
    /// Replays a page.restore undo from either UpsertOpAsync (page only) or DeleteOpAsync (page
    /// with children and slugs).
    /// </summary>
    private static async Task<JsonNode> RestoreOpAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        var page = PageFrom(a?["page"]);
        if (page is null) return Answer("failed", "page fehlt.");
        var store = new DocsStore(ctx.Data);
        // A page still stored under its id is written back as it was. Otherwise it comes back as a new page under its old
        // parent, or at the top when that is gone, and the sub-pages it had return under it.
        if (page.Id > 0 && await store.GetAsync(page.Id, ct) != null)
        {
            // The stored page is overwritten with the whole saved state, including its parent,
            // slug, sort and group key.
            await store.SaveAsync(page, ct);
            return Answer("applied", $"Seite „{page.Title}“ wiederhergestellt.");
        }
        // A missing "children" marks an undo of a change rather than of a deletion; for that, a
        // page whose id is gone may still be found by place, slug and creation time.
        if (a?["children"] == null && page.CreatedAt != DateTime.MinValue)
        {
            // A page at the same place with the same slug and the same creation time (to the millisecond) takes the old state.
            var there = (await store.PagesOfAsync(page.Locale, page.Version, ct)).FirstOrDefault(x =>
                x.ParentId == page.ParentId && string.Equals(x.Slug, page.Slug, StringComparison.OrdinalIgnoreCase)
                && SameTime(x.CreatedAt, page.CreatedAt));
            // A match keeps its current id and takes the old state, so nothing is duplicated.
            if (there != null)
            {
                await store.SaveAsync(page with { Id = there.Id }, ct);
                return Answer("applied", $"Seite „{page.Title}“ wiederhergestellt.", new JsonObject { ["id"] = there.Id });
            }
        }
        // The old parent is used only if it still exists in the same language and version;
        // otherwise the page returns at the top (0).
        var parent = page.ParentId > 0 ? await store.GetAsync(page.ParentId, ct) : null;
        var parentId = parent != null && parent.Locale == page.Locale && parent.Version == page.Version ? parent.Id : 0;
        // Passing 0 as the last argument asks for a slug at that place without reference to any
        // existing page; the result can differ from the old slug, which the code below accounts
        // for.
        var slug = await store.FreeSlugAsync(page.Slug, parentId, page.Locale, page.Version, 0, ct);
        // Id 0 makes the save create a new row; pid is the id the children are moved under.
        var pid = await store.SaveAsync(page with { Id = 0, ParentId = parentId, Slug = slug }, ct);
        var slugs = a?["slugs"] as JsonArray;
        // Child ids that are not numbers become 0, which GetAsync then resolves like any other id
        // and the checks below filter.
        var children = (a?["children"] as JsonArray ?? new JsonArray()).Select(c => c is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0).ToList();
        for (var k = 0; k < children.Count; k++)
        {
            var child = await store.GetAsync(children[k], ct);
            // A child is only taken back if it still sits where the deletion left it (under the
            // old parent, in the same scope), so a sub-page moved elsewhere since is left alone.
            if (child is null || child.ParentId != page.ParentId || child.Locale != page.Locale || child.Version != page.Version) continue;
            string back;
            // Slugs are paired with children by index, as DeleteOpAsync wrote them; a missing or
            // empty entry keeps the child's current slug.
            if (slugs != null && k < slugs.Count && slugs[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
                back = s;
            else back = child.Slug;
            await store.SaveAsync(child with { ParentId = pid, Slug = back }, ct);
        }
        // A promoted sub-page may have held the old slug at the parent's level; now that the
        // children sit under the restored page, a second query with pid may return the old slug.
        if (slug != page.Slug)
        {
            var again = await store.FreeSlugAsync(page.Slug, parentId, page.Locale, page.Version, pid, ct);
            // The rename happens only when the query gives back exactly the slugified old slug,
            // compared ignoring case, and the new page can still be read.
            if (again.Equals(PluginText.Slugify(page.Slug), StringComparison.OrdinalIgnoreCase) && await store.GetAsync(pid, ct) is { } back)
                await store.SaveAsync(back with { Slug = again }, ct);
        }
        return Answer("applied", $"Seite „{page.Title}“ wiederhergestellt.", new JsonObject { ["id"] = pid });
    }

    /// <summary>
    /// Times are compared in UTC and must differ by less than one millisecond, e.g. 9,999 ticks
    /// apart is the same time and 10,000 is not.
    /// </summary>
    private static bool SameTime(DateTime a, DateTime b) => Math.Abs((a.ToUniversalTime() - b.ToUniversalTime()).Ticks) < TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Undoes a creation: removes the page the undo names, but only when the id still finds it or
    /// the page now at its path has the same creation time.
    /// </summary>
    private static async Task<JsonNode> RemoveOpAsync(IPluginContext ctx, JsonObject? a, CancellationToken ct)
    {
        // The page by the id the undo carries; failing that, the page at its path with the same creation time.
        var match = long.TryParse(Str(a, "id"), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) ? await new DocsStore(ctx.Data).GetAsync(id, ct) : null;
        // The path fallback needs both a path and a parsable creation time; without them an
        // unknown id ends the search.
        if (match is null && a != null && Str(a, "path").Length > 0
            && DateTime.TryParse(Str(a, "created"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var created))
        {
            // The lookup's error is discarded: no page at the path simply leaves match null.
            var (found, _, _, _, _) = await FindAsync(ctx, new JsonObject { ["path"] = Str(a, "path"),
                ["locale"] = Str(a, "locale"), ["version"] = Str(a, "version") }, ct);
            // The time check keeps a different page later created at the same path from being
            // removed.
            if (found?.Page is { } f && SameTime(f.CreatedAt, created)) match = f;
        }
        // A page already gone is answered as applied, since the state the undo wants already
        // holds.
        if (match is null) return Answer("applied", "Die Seite gibt es schon nicht mehr.");
        // Removing goes through the same store deletion as page.delete.
        await new DocsStore(ctx.Data).DeleteAsync(match, ct);
        return Answer("applied", $"Seite „{match.Title}“ entfernt.");
    }
}
