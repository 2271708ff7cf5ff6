// Stand-in for the CMS host (not the real host): the context a plug-in handler is called with, and
// the site, settings, files and media behind it, all held in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ganss.Xss;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Host;

/// <summary>The one plug-in's host: its registrations, its settings and files, the media library and the admin sessions.</summary>
public sealed class PluginHost : IPluginSite, IPluginSettings, IPluginFiles
{
    public Registry Registry { get; } = new();
    public IReadOnlyList<string> Locales { get; }
    public string DefaultCulture => Locales[0];
    public ConcurrentDictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);
    /// <summary>The media library in upload order.</summary>
    public List<(string Name, byte[] Content)> Uploads { get; } = [];
    /// <summary>Admin sessions by cookie, each with the flash message of its last redirect.</summary>
    public ConcurrentDictionary<string, (string Text, bool Error)?> Sessions { get; } = new();
    // The sanitiser keeps the markup the plug-in's renderer emits (classes, data- attributes, the
    // code block's copy button); scripts, event handlers and javascript: URLs still go.
    private readonly HtmlSanitizer _sanitizer = new()
    {
        AllowDataAttributes = true,
        AllowedAttributes = { "class", "hidden", "role", "loading" },
        AllowedTags = { "button" },
    };

    public PluginHost(IPlugin plugin, string cultures)
    {
        Locales = cultures.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        plugin.Configure(Registry);
    }

    public string LocalePrefix(string locale) => locale == DefaultCulture ? "" : "/" + locale;

    public string SanitizeHtml(string html) => _sanitizer.Sanitize(html);

    public string? Get(string key) =>
        Values.TryGetValue(key, out var v) ? v : Registry.Settings.FirstOrDefault(s => s.Key == key)?.Default;

    public bool GetBool(string key) => Get(key) is "true" or "1" or "on";

    public async Task SaveAsync(string name, Stream content, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await content.CopyToAsync(ms, ct);
        Files[name] = ms.ToArray();
    }

    public Task<Stream?> OpenAsync(string name, CancellationToken ct) =>
        Task.FromResult<Stream?>(Files.TryGetValue(name, out var b) ? new MemoryStream(b, false) : null);

    public Task DeleteAsync(string name, CancellationToken ct)
    {
        Files.TryRemove(name, out _);
        return Task.CompletedTask;
    }

    public static string MediaUrl(string name) => "/uploads/" + Uri.EscapeDataString(name);

    public byte[]? Upload(string name)
    {
        lock (Uploads) return Uploads.FirstOrDefault(u => u.Name == name).Content;
    }

    public Task<PluginMediaFile?> ReadMediaAsync(string url, CancellationToken ct) =>
        Task.FromResult(url.StartsWith("/uploads/", StringComparison.Ordinal) && Upload(Uri.UnescapeDataString(url[9..])) is { } b
            ? new PluginMediaFile(b) : null);

    /// <summary>A stored file with that name, or the name a clash numbered, and those bytes.</summary>
    public Task<string?> FindMediaAsync(string name, byte[] content, CancellationToken ct)
    {
        var numbered = new Regex("^" + Regex.Escape(Path.GetFileNameWithoutExtension(name)) + @"(-\d+)?" + Regex.Escape(Path.GetExtension(name)) + "$");
        lock (Uploads)
            return Task.FromResult(Uploads.Where(u => numbered.IsMatch(u.Name) && u.Content.AsSpan().SequenceEqual(content))
                .Select(u => MediaUrl(u.Name)).FirstOrDefault());
    }

    public Task<PluginMediaResult> AddMediaAsync(string name, byte[] content, CancellationToken ct)
    {
        name = Path.GetFileName(name);
        if (name.Length == 0) return Task.FromResult(new PluginMediaResult(false, null, "A file needs a name."));
        lock (Uploads)
        {
            var free = name;
            for (var n = 2; Uploads.Any(u => u.Name == free); n++)
                free = Path.GetFileNameWithoutExtension(name) + "-" + n + Path.GetExtension(name);
            Uploads.Add((free, content));
            return Task.FromResult(new PluginMediaResult(true, MediaUrl(free), null));
        }
    }

    /// <summary>A registered text of the language, formatted with its culture; an unknown key gives the key.</summary>
    public string T(string locale, string key, params object?[] args)
    {
        var text = Registry.Texts.TryGetValue(locale, out var texts) && texts.TryGetValue(key, out var t) ? t : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.GetCultureInfo(locale), text, args);
    }

    /// <summary>The part's default template: an if-block stays only when its value is non-empty, a value is escaped unless it is HTML.</summary>
    public string RenderPart(string part, IReadOnlyDictionary<string, string> values)
    {
        if (!Registry.Parts.TryGetValue(part, out var spec)) return "";
        string Value(string n) => values.TryGetValue(n, out var v) ? v : "";
        var html = IfRx.Replace(spec.Default, m => Value(m.Groups[1].Value).Length > 0 ? m.Groups[2].Value : "");
        return VarRx.Replace(html, m => spec.Placeholders.Any(p => p.Name == m.Groups[1].Value && p.IsHtml)
            ? Value(m.Groups[1].Value) : Esc.HtmlEncode(Value(m.Groups[1].Value)));
    }

    private static readonly Regex IfRx = new(@"\{\{#if (\w+)\}\}(.*?)\{\{/if\}\}", RegexOptions.Singleline);
    private static readonly Regex VarRx = new(@"\{\{(\w+)\}\}");
}

/// <summary>One request's context.</summary>
public sealed class HostContext(PluginHost host, HttpContext http, HostRequest request, string locale, bool admin,
    IPluginBlock? block = null) : IPluginContext, IPluginUser
{
    public IPluginData Data => host.Registry.Store;
    public IPluginSettings Settings => host;
    public IPluginSite Site => host;
    public IPluginRequest Request => request;
    public IPluginUser User => this;
    public IPluginFiles Files => host;
    public IPluginBlock? Block => block;
    public string Locale => locale;
    public bool IsAdmin => admin;
    public string Name => admin ? "admin" : "";

    /// <summary>Admin screens speak the default language, public ones the request's.</summary>
    public string T(string key, params object?[] args) =>
        host.T(http.Request.Path.StartsWithSegments("/admin") ? host.DefaultCulture : locale, key, args);

    public string RenderPart(string part, IReadOnlyDictionary<string, string> values) => host.RenderPart(part, values);
    public string AssetUrl(string file) => "/assets/docs/" + file;
}

public sealed class HostBlock(IReadOnlyDictionary<string, string> values) : IPluginBlock
{
    public string? Get(string key) => values.GetValueOrDefault(key);
}

public sealed class HostRequest : IPluginRequest
{
    private readonly HttpContext _http;
    private readonly IReadOnlyDictionary<string, string> _route;
    private readonly IFormCollection? _form;
    private readonly string _body;

    private HostRequest(HttpContext http, IReadOnlyDictionary<string, string> route, IFormCollection? form, string body)
    {
        _http = http;
        _route = route;
        _form = form;
        _body = body;
        Form = form?.ToDictionary(f => f.Key, f => f.Value.ToString(), StringComparer.Ordinal) ?? new Dictionary<string, string>();
        Query = http.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString(), StringComparer.Ordinal);
    }

    /// <summary>Reads the posted form, or else the body, before the handler runs.</summary>
    public static async Task<HostRequest> ReadAsync(HttpContext http, IReadOnlyDictionary<string, string> route)
    {
        if (http.Request.HasFormContentType) return new(http, route, await http.Request.ReadFormAsync(), "");
        using var reader = new StreamReader(http.Request.Body);
        return new(http, route, null, await reader.ReadToEndAsync());
    }

    public bool IsPost => HttpMethods.IsPost(_http.Request.Method);
    public string Action => F("action");
    public string ApiCaller => _http.Request.Headers["X-Api-Caller"].ToString();
    public IReadOnlyDictionary<string, string> Form { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    public string F(string key) => Form.GetValueOrDefault(key) ?? "";
    public string Q(string key) => Query.GetValueOrDefault(key) ?? "";
    public string R(string key) => _route.GetValueOrDefault(key) ?? "";

    public JsonNode? Json()
    {
        try { return JsonNode.Parse(_body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public IPluginUpload? File(string key) => _form?.Files.GetFile(key) is { } f ? new Upload(f) : null;

    private sealed class Upload(IFormFile file) : IPluginUpload
    {
        public long Length => file.Length;
        public Stream OpenRead() => file.OpenReadStream();
    }
}
