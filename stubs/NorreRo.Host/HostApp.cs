// Stand-in for the CMS host program (not the real host): loads the docs plug-in, calls Configure and
// serves what it registered. Sign-in is not rebuilt: every /admin request is the one admin's.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using NorreRo.Plugin.Abstractions;
using NorreRo.Plugin.Docs;
using static NorreRo.Host.Esc;

namespace NorreRo.Host;

public static class HostApp
{
    /// <summary>The plug-in's URL name.</summary>
    private const string Slug = "docs";
    private const string SessionCookie = "host_session";
    private const string Lang = "{lang:alpha:length(2)}";

    /// <summary>Keeps a handler on its IResult, so it is not taken as a plain RequestDelegate.</summary>
    private static Delegate H(Func<HttpContext, Task<IResult>> handler) => handler;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Uploads well past the plug-in's 50 MiB zip limit reach it, so its own size check decides.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 100L << 20);
        var host = new PluginHost(new DocsPlugin(), builder.Configuration["Site:Cultures"] ?? "de,en");
        builder.Services.AddSingleton(host);
        var app = builder.Build();

        foreach (var (pattern, handler) in host.Registry.Routes)
        {
            app.MapGet(pattern, H(http => PublicAsync(host, http, handler)));
            app.MapGet("/" + Lang + pattern, H(http => PublicAsync(host, http, handler)));
        }
        app.MapGet("/", H(http => HomeAsync(host, http)));
        app.MapGet("/" + Lang, H(http => HomeAsync(host, http)));
        app.MapGet("/search", H(http => SearchAsync(host, http)));
        app.MapGet("/" + Lang + "/search", H(http => SearchAsync(host, http)));
        app.MapGet("/sitemap.xml", H(http => SitemapAsync(host, http)));
        app.MapGet("/assets/" + Slug + "/{file}", (string file) => Asset(file));
        app.MapGet("/uploads/{name}", (string name) => host.Upload(name) is { } b
            ? Results.File(b, ContentType(name)) : Results.NotFound());
        app.MapGet("/admin", H(http => DashboardAsync(host, http)));
        app.MapGet("/admin/logout", (HttpContext http) =>
        {
            if (http.Request.Cookies[SessionCookie] is { } id) host.Sessions.TryRemove(id, out _);
            http.Response.Cookies.Delete(SessionCookie);
            return Results.Redirect("/");
        });
        app.MapMethods("/admin/p/" + Slug + "/{**page}", ["GET", "POST"], (HttpContext http, string? page) => AdminAsync(host, http, page ?? ""));
        app.MapMethods("/admin/media", ["GET", "POST"], H(http => MediaAsync(host, http)));
        app.MapGet("/admin/links", H(http => LinksAsync(host, http)));
        app.MapPost("/admin/ops/{name}", (HttpContext http, string name) => OperationAsync(host, http, name));
        app.MapMethods("/api/p/" + Slug + "/{**path}", ["GET", "PUT", "POST", "DELETE"], (HttpContext http, string? path) => ApiAsync(host, http, path ?? ""));
        return app;
    }

    // ------- contexts and results -----------------------------------------------------------

    private static string Locale(PluginHost host, HttpContext http) =>
        http.Request.RouteValues["lang"] as string ?? host.DefaultCulture;

    /// <summary>An admin request opens a session; a public one is the admin's while it carries that session.</summary>
    private static bool Admin(PluginHost host, HttpContext http, bool opens)
    {
        var id = http.Request.Cookies[SessionCookie];
        if (id is not null && host.Sessions.ContainsKey(id)) return true;
        if (!opens) return false;
        id = Guid.NewGuid().ToString("N");
        host.Sessions[id] = null;
        http.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
        http.Items[SessionCookie] = id;
        return true;
    }

    private static async Task<HostContext> ContextAsync(PluginHost host, HttpContext http, IReadOnlyDictionary<string, string>? route = null,
        IPluginBlock? block = null)
    {
        var admin = Admin(host, http, http.Request.Path.StartsWithSegments("/admin"));
        route ??= http.Request.RouteValues.Where(r => r.Key != "lang" && r.Value is string)
            .ToDictionary(r => r.Key, r => (string)r.Value!);
        return new HostContext(host, http, await HostRequest.ReadAsync(http, route), Locale(host, http), admin, block);
    }

    private static async Task<IResult> PublicAsync(PluginHost host, HttpContext http, PluginHandler handler)
    {
        var ctx = await ContextAsync(host, http);
        return await ResultAsync(host, http, ctx, await handler(ctx, http.RequestAborted));
    }

    private static async Task<IResult> ResultAsync(PluginHost host, HttpContext http, HostContext ctx, PluginResult r)
    {
        switch (r.Kind)
        {
            case PluginResultKind.Page:
                return Html(await PublicLayoutAsync(host, http, ctx, r.Title ?? "", r.Html ?? "", r.Description, r.Head, r.Alternates), r.StatusCode);
            case PluginResultKind.AdminPage:
                return Html(AdminLayout(host, http, ctx, r.Title ?? "", UiRenderer.Render(r.Body)), r.StatusCode);
            case PluginResultKind.Fragment:
                return Html(r.Html ?? "", r.StatusCode);
            case PluginResultKind.NotFound:
                return Results.Text("Not found", "text/plain", statusCode: 404);
            case PluginResultKind.Redirect:
                if (r.Message is not null && Session(http) is { } id) host.Sessions[id] = (r.Message, r.Error);
                return Results.Redirect(r.Url ?? "/");
            case PluginResultKind.Json:
                return Results.Text(r.JsonBody?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, r.StatusCode);
            case PluginResultKind.File:
                return Results.File(r.Content ?? [], r.ContentType, r.FileName);
            default:
                return Results.StatusCode(r.StatusCode);
        }
    }

    private static string? Session(HttpContext http) => http.Items[SessionCookie] as string ?? http.Request.Cookies[SessionCookie];

    private static IResult Html(string html, int status = 200) => Results.Text(html, "text/html", Encoding.UTF8, status);

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".js" => "text/javascript", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif",
        ".webp" => "image/webp", ".svg" => "image/svg+xml", _ => "application/octet-stream",
    };

    /// <summary>The plug-in's browser scripts, copied from src/runtime/ into the build output.</summary>
    private static IResult Asset(string file)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "runtime", Path.GetFileName(file));
        return File.Exists(path) ? Results.File(path, ContentType(file)) : Results.NotFound();
    }

    // ------- public layout, home, search and sitemap ---------------------------------------

    private const string PublicCss = "body{margin:0;font:16px/1.6 system-ui,sans-serif;color:#1f2937}"
        + ".host-top{display:flex;flex-wrap:wrap;gap:18px;align-items:center;padding:10px 24px;border-bottom:1px solid #e5e7eb}"
        + ".host-top ul{list-style:none;display:flex;flex-wrap:wrap;gap:18px;margin:0;padding:0}.host-top li ul{gap:8px;font-size:.9em}"
        + ".host-top a{text-decoration:none;color:inherit}.container{margin:0 auto;padding:24px;box-sizing:border-box}";

    private static async Task<string> MenuAsync(PluginHost host, HostContext ctx)
    {
        var sb = new StringBuilder("<nav class=\"host-top\"><a href=\"" + HtmlEncode(host.LocalePrefix(ctx.Locale) + "/") + "\"><strong>Home</strong></a><ul>");
        foreach (var (_, build) in host.Registry.Menu)
        {
            var e = await build(ctx, CancellationToken.None);
            sb.Append($"<li><a href=\"{HtmlEncode(e.Url)}\">{HtmlEncode(e.Label)}</a>{e.Html}");
            if (e.Children.Count > 0)
                sb.Append("<ul>").Append(string.Concat(e.Children.Select(c => $"<li><a href=\"{HtmlEncode(c.Url)}\">{HtmlEncode(c.Label)}</a></li>"))).Append("</ul>");
            sb.Append("</li>");
        }
        return sb.Append("</ul></nav>").ToString();
    }

    private static async Task<string> PublicLayoutAsync(PluginHost host, HttpContext http, HostContext ctx, string title, string body,
        string? description = null, IReadOnlyList<KeyValuePair<string, string>>? head = null, IReadOnlyList<KeyValuePair<string, string>>? alternates = null)
    {
        var sb = new StringBuilder($"<!doctype html><html lang=\"{HtmlEncode(ctx.Locale)}\"><head><meta charset=\"utf-8\">"
            + $"<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{HtmlEncode(title)}</title>");
        if (description is not null) sb.Append($"<meta name=\"description\" content=\"{HtmlEncode(description)}\">");
        foreach (var (name, content) in head ?? []) sb.Append($"<meta name=\"{HtmlEncode(name)}\" content=\"{HtmlEncode(content)}\">");
        foreach (var (lang, url) in alternates ?? []) sb.Append($"<link rel=\"alternate\" hreflang=\"{HtmlEncode(lang)}\" href=\"{HtmlEncode(url)}\">");
        sb.Append($"<style>{PublicCss}</style></head><body>").Append(await MenuAsync(host, ctx)).Append("<main>").Append(body).Append("</main></body></html>");
        return sb.ToString();
    }

    private static async Task<IResult> HomeAsync(PluginHost host, HttpContext http)
    {
        var sb = new StringBuilder();
        foreach (var (spec, handler) in host.Registry.Blocks)
        {
            var fields = spec.Fields.Where(f => http.Request.Query.ContainsKey(f.Key) || f.Default is not null)
                .ToDictionary(f => f.Key, f => http.Request.Query.TryGetValue(f.Key, out var q) ? q.ToString() : f.Default!);
            var ctx = await ContextAsync(host, http, block: new HostBlock(fields));
            var r = await handler(ctx, http.RequestAborted);
            sb.Append($"<div class=\"host-block\" data-block=\"{HtmlEncode(spec.Key)}\">{r.Html}</div>");
        }
        var page = await ContextAsync(host, http);
        return Html(await PublicLayoutAsync(host, http, page, "Home", sb.ToString()));
    }

    private static async Task<IResult> SearchAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        var q = ctx.Request.Q("q");
        var sb = new StringBuilder($"<div class=\"container\"><form action=\"\" method=\"get\"><input type=\"search\" name=\"q\" value=\"{HtmlEncode(q)}\">"
            + "<button type=\"submit\">Search</button></form><ol class=\"host-results\">");
        foreach (var (_, handler) in host.Registry.Events.Where(e => e.Name == "site.search"))
        {
            var answer = await handler(ctx, new JsonObject { ["q"] = q, ["max"] = 10, ["locale"] = ctx.Locale }, http.RequestAborted);
            foreach (var item in answer?["items"] as JsonArray ?? [])
                sb.Append($"<li><a href=\"{HtmlEncode(item?["url"]?.ToString())}\">{HtmlEncode(item?["title"]?.ToString())}</a> "
                    + $"<small>{HtmlEncode(item?["kind"]?.ToString())}</small><p>{HtmlEncode(item?["text"]?.ToString())}</p></li>");
        }
        return Html(await PublicLayoutAsync(host, http, ctx, "Search", sb.Append("</ol></div>").ToString()));
    }

    private static async Task<IResult> SitemapAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        var set = new XElement(ns + "urlset");
        foreach (var source in host.Registry.Sitemaps)
            foreach (var e in await source(ctx, http.RequestAborted))
                set.Add(new XElement(ns + "url", new XElement(ns + "loc", $"{http.Request.Scheme}://{http.Request.Host}{e.Url}"),
                    e.LastModified is { } d ? new XElement(ns + "lastmod", d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)) : null));
        return Results.Text(new XDocument(new XDeclaration("1.0", "utf-8", null), set).ToString(), "application/xml", Encoding.UTF8);
    }

    // ------- admin ----------------------------------------------------------------------------

    private const string AdminCss = ":root{--line:#d9dee5;--surface:#fff;--accent:#2563eb;--hover:#eef2ff;--text-muted:#6b7280}"
        + "body{margin:0;font:15px/1.5 system-ui,sans-serif;color:#1f2937;background:#f6f7f9;display:grid;grid-template-columns:220px 1fr;min-height:100vh}"
        + ".side{background:#111827;padding:16px}.side a{display:block;color:#d1d5db;text-decoration:none;padding:5px 8px;border-radius:6px}"
        + ".side a.current{background:#374151;color:#fff}.side h3{color:#9ca3af;font-size:.8em;text-transform:uppercase;margin:16px 8px 4px}"
        + "main{padding:20px 28px;min-width:0}.card{background:var(--surface);border:1px solid var(--line);border-radius:10px;padding:14px 18px;margin:0 0 14px}"
        + ".card h2{font-size:1.05em;margin:0 0 10px}.ui-stack>*{margin-bottom:14px}.ui-inline{display:flex;flex-wrap:wrap;gap:6px;align-items:center}"
        + ".ui-columns{display:grid;grid-template-columns:minmax(0,1fr) 320px;gap:16px}.field{display:block;margin:0 0 12px}.field>span{display:block;font-weight:600}"
        + ".field input:not([type=checkbox]),.field textarea,.field select{width:100%;box-sizing:border-box;padding:6px 8px;border:1px solid var(--line);border-radius:6px;font:inherit}"
        + ".help,.muted{color:var(--text-muted)}.help{display:block;font-size:.85em}.check{display:block;margin:0 0 12px}"
        + ".btn{display:inline-flex;gap:4px;align-items:center;padding:5px 12px;border:1px solid var(--line);border-radius:6px;background:var(--surface);color:inherit;text-decoration:none;font:inherit;cursor:pointer}"
        + ".btn-primary{background:var(--accent);border-color:var(--accent);color:#fff}.btn-danger{color:#b91c1c;border-color:#fca5a5}"
        + ".ui-action{display:inline}.narrow{max-width:560px}table.data{width:100%;border-collapse:collapse;background:var(--surface)}"
        + "table.data td{overflow-wrap:anywhere}table.data td,table.data th{border-bottom:1px solid var(--line);padding:6px 8px;text-align:left;vertical-align:top}.right{text-align:right}"
        + ".tabs{display:flex;gap:4px;flex-wrap:wrap}.tabs a{padding:5px 12px;border-radius:6px;text-decoration:none;color:inherit}.tabs a.active{background:var(--hover);color:var(--accent)}"
        + ".badge{padding:1px 8px;border-radius:99px;font-size:.8em;background:var(--hover)}.alert{padding:10px 14px;border-radius:8px;border:1px solid var(--line);background:var(--surface)}"
        + ".tone-danger{border-color:#fca5a5;background:#fef2f2}.tone-success{border-color:#86efac;background:#f0fdf4}.tone-info{border-color:#93c5fd;background:#eff6ff}"
        + ".stat{display:inline-flex;flex-direction:column;min-width:180px;padding:14px;border:1px solid var(--line);border-radius:10px;background:var(--surface);text-decoration:none;color:inherit}"
        + ".stat strong{font-size:1.8em}.kv dt{font-weight:600}.kv dd{margin:0 0 8px}.table-search{margin:0 0 8px;padding:6px 8px}dialog{min-width:420px}.dialog-close{float:right}";

    private static string AdminLayout(PluginHost host, HttpContext http, HostContext ctx, string title, string body)
    {
        var page = http.Request.RouteValues["page"] as string;
        bool Current(AdminLink l) => page is not null && (Registry.Match(l.Path, page) is not null || l.Group is not null && Registry.Match(l.Group, page) is not null);
        var nav = string.Concat(host.Registry.AdminLinks.Select(l =>
            $"<a href=\"/admin/p/{Slug}/{HtmlEncode(l.Path)}\"{(Current(l) ? " class=\"current\"" : "")}>{HtmlEncode(ctx.T(l.Label))}</a>"));
        var flash = "";
        if (Session(http) is { } id && host.Sessions.TryGetValue(id, out var f) && f is { } msg)
        {
            host.Sessions[id] = null;
            flash = UiRenderer.Render(Ui.Alert(msg.Text, msg.Error ? UiTone.Danger : UiTone.Success));
        }
        return $"<!doctype html><html lang=\"{HtmlEncode(host.DefaultCulture)}\"><head><meta charset=\"utf-8\"><title>{HtmlEncode(title)}</title><style>{AdminCss}</style></head>"
            + $"<body><nav class=\"side\"><a href=\"/admin\"{(http.Request.Path == "/admin" ? " class=\"current\"" : "")}>Dashboard</a><h3>{HtmlEncode(ctx.T(host.Registry.SectionLabel))}</h3>{nav}"
            + $"<h3>Site</h3><a href=\"/admin/media\"{(http.Request.Path == "/admin/media" ? " class=\"current\"" : "")}>Media</a><a href=\"/\">View site</a><a href=\"/admin/logout\">Log out</a></nav>"
            + $"<main><h1>{HtmlEncode(title)}</h1>{flash}{body}</main></body></html>";
    }

    private static async Task<IResult> DashboardAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        var tiles = new List<UiNode>();
        foreach (var tile in host.Registry.Tiles) tiles.Add(await tile(ctx, http.RequestAborted));
        var rows = new List<UiRow>();
        foreach (var source in host.Registry.Recent)
            rows.AddRange((await source(ctx, http.RequestAborted)).Select(i => Ui.Row(Ui.Link(i.Url, i.Title, false),
                Ui.Badge(i.Published ? "published" : "draft", i.Published ? UiTone.Primary : UiTone.Muted),
                i.Updated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))));
        var sections = host.Registry.AdminLinks.Take(1).Select(l => Ui.Button(ctx.T(host.Registry.SectionLabel), $"/admin/p/{Slug}/{l.Path}"));
        var body = Ui.Stack(Ui.Inline([.. tiles]), Ui.Card("Recently edited", Ui.Table([Ui.Column("Title"), Ui.Column("Status"), Ui.Column("Updated")], rows, null)),
            Ui.Card("Sections", [.. sections]));
        return Html(AdminLayout(host, http, ctx, "Dashboard", UiRenderer.Render(body)));
    }

    private static async Task<IResult> AdminAsync(PluginHost host, HttpContext http, string page)
    {
        if (page.Trim('/') == "_settings") return await SettingsAsync(host, http);
        foreach (var p in host.Registry.Pages)
        {
            if (Registry.Match(p.Path, page) is not { } route) continue;
            var ctx = await ContextAsync(host, http, route);
            return await ResultAsync(host, http, ctx, await p.Handler(ctx, http.RequestAborted));
        }
        return Results.NotFound();
    }

    /// <summary>The host's own settings page, built from the plug-in's declarations.</summary>
    private static async Task<IResult> SettingsAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        if (ctx.Request.IsPost)
        {
            foreach (var s in host.Registry.Settings)
                host.Values[s.Key] = s.Kind == "bool" ? (ctx.Request.Form.ContainsKey(s.Key) ? "true" : "false") : ctx.Request.F(s.Key);
            return await ResultAsync(host, http, ctx, PluginResult.Redirect(http.Request.Path, "Settings saved."));
        }
        string? Help(Setting s) => s.Help is null ? null : ctx.T(s.Help);
        var fields = host.Registry.Settings.Select(s => s.Kind switch
        {
            "bool" => (UiNode)Ui.Checkbox(s.Key, ctx.T(s.Label), host.GetBool(s.Key)),
            "textarea" => Ui.TextArea(s.Key, ctx.T(s.Label), host.Get(s.Key) ?? "", 4) with { Help = Help(s) },
            "choice" => Ui.Select(s.Key, ctx.T(s.Label), host.Get(s.Key) ?? "", [.. s.Options.Select(o => Ui.Option(o.Value, ctx.T(o.Label)))]) with { Help = Help(s) },
            _ => Ui.Input(s.Key, ctx.T(s.Label), host.Get(s.Key) ?? "") with { Help = Help(s) },
        });
        var form = Ui.Form([.. fields, Ui.FormActions(Ui.Submit("Save"))]) with { Narrow = true };
        return Html(AdminLayout(host, http, ctx, ctx.T("docs.admin.settings"), UiRenderer.Render(Ui.Card(form))));
    }

    /// <summary>The media library: every file, marked in use from the plug-in's references, and an upload form.</summary>
    private static async Task<IResult> MediaAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        if (ctx.Request.IsPost && http.Request.HasFormContentType && http.Request.Form.Files.GetFile("file") is { } file)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var added = await host.AddMediaAsync(file.FileName, ms.ToArray(), http.RequestAborted);
            return await ResultAsync(host, http, ctx, PluginResult.Redirect("/admin/media", added.Ok ? "Uploaded " + added.Url : added.Error, !added.Ok));
        }
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in host.Registry.Media) used.UnionWith(await source(ctx, http.RequestAborted));
        List<(string Name, byte[] Content)> files;
        lock (host.Uploads) files = [.. host.Uploads];
        var rows = files.Select(u => Ui.Row(Ui.Link(PluginHost.MediaUrl(u.Name), u.Name, true), u.Content.Length.ToString(CultureInfo.InvariantCulture),
            used.Contains(PluginHost.MediaUrl(u.Name)) ? Ui.Badge("in use", UiTone.Primary) : Ui.Badge("not in use", UiTone.Muted)));
        var body = Ui.Stack(Ui.Table([Ui.Column("File"), Ui.Column("Bytes", true), Ui.Column("Status")], rows, null, 0, "No files yet."),
            Ui.Card("Upload", Ui.Form(Ui.File("file", "File", "*/*") with { Required = true }, Ui.FormActions(Ui.Submit("Upload"))) with { Upload = true }));
        return Html(AdminLayout(host, http, ctx, "Media", UiRenderer.Render(body)));
    }

    private static async Task<IResult> LinksAsync(PluginHost host, HttpContext http)
    {
        var ctx = await ContextAsync(host, http);
        var json = new JsonObject();
        foreach (var (group, source) in host.Registry.Links)
            json[ctx.T(group)] = new JsonArray([.. (await source(ctx, http.RequestAborted)).Select(l => (JsonNode)new JsonObject { ["title"] = l.Title, ["url"] = l.Url })]);
        return Results.Text(json.ToJsonString(), "application/json", Encoding.UTF8);
    }

    private static async Task<IResult> OperationAsync(PluginHost host, HttpContext http, string name)
    {
        if (!host.Registry.Operations.TryGetValue(name, out var op)) return Results.NotFound();
        var ctx = await ContextAsync(host, http);
        var answer = await op(ctx, ctx.Request.Json(), http.RequestAborted);
        return Results.Text(answer.ToJsonString(), "application/json", Encoding.UTF8);
    }

    private static async Task<IResult> ApiAsync(PluginHost host, HttpContext http, string path)
    {
        foreach (var (method, pattern, handler) in host.Registry.Apis)
        {
            if (!string.Equals(method, http.Request.Method, StringComparison.OrdinalIgnoreCase) || Registry.Match(pattern, path) is not { } route) continue;
            var ctx = await ContextAsync(host, http, route);
            return await ResultAsync(host, http, ctx, await handler(ctx, http.RequestAborted));
        }
        return Results.Json(new { error = "No such API route." }, statusCode: 404);
    }
}
