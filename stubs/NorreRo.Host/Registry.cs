// Stand-in for the CMS host (not the real host): what the plug-in registers in Configure.
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Host;

public sealed record AdminPage(string Path, string? Label, PluginHandler Handler);
public sealed record AdminLink(string Label, string Path, string Icon, string? Group);
public sealed record Setting(string Key, string Label, string Kind, string? Default, string? Help, IReadOnlyList<FieldOption> Options);

public sealed class Registry : IPluginBuilder, IAdminBuilder, IAdminSection, ISettingsBuilder
{
    public MemoryData Store { get; } = new();
    public Dictionary<string, IReadOnlyDictionary<string, string>> Texts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TemplatePartSpec> Parts { get; } = new(StringComparer.Ordinal);
    public List<(string Pattern, PluginHandler Handler)> Routes { get; } = [];
    public List<(BlockSpec Spec, PluginHandler Handler)> Blocks { get; } = [];
    public List<(MenuElementSpec Spec, Func<IPluginContext, CancellationToken, Task<MenuEntry>> Build)> Menu { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>>> Sitemaps { get; } = [];
    public List<(string Group, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> Source)> Links { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<string>>>> Media { get; } = [];
    public List<(string Name, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> Handler)> Events { get; } = [];
    public Dictionary<string, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>>> Operations { get; } = new(StringComparer.Ordinal);
    public List<(string Method, string Path, PluginHandler Handler)> Apis { get; } = [];
    public string SectionLabel { get; private set; } = "";
    public List<AdminPage> Pages { get; } = [];
    public List<AdminLink> AdminLinks { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<UiStat>>> Tiles { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>>> Recent { get; } = [];
    public List<Setting> Settings { get; } = [];

    public IDataBuilder Data => Store;
    ISettingsBuilder IPluginBuilder.Settings => this;
    public IAdminBuilder Admin => this;

    public void Strings(string lang, IReadOnlyDictionary<string, string> texts) => Texts[lang] = texts;
    public void TemplatePart(TemplatePartSpec part) => Parts[part.Name] = part;
    public void Route(string pattern, PluginHandler handler, PublicRouteOptions options) => Routes.Add((pattern, handler));
    public void Block(BlockSpec spec, PluginHandler handler) => Blocks.Add((spec, handler));
    public void MenuElement(MenuElementSpec spec, Func<IPluginContext, CancellationToken, Task<MenuEntry>> build) => Menu.Add((spec, build));
    public void Sitemap(Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>> source) => Sitemaps.Add(source);
    public void LinkTargets(string groupLabel, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> source) => Links.Add((groupLabel, source));
    public void MediaReferences(Func<IPluginContext, CancellationToken, Task<IEnumerable<string>>> source) => Media.Add(source);
    public void On(string name, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> handler) => Events.Add((name, handler));
    public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler) => Operations[spec.Name] = handler;
    public void Api(string method, string path, PluginHandler handler, ApiRouteOptions options) => Apis.Add((method, path, handler));

    public IAdminSection Section(string label, string icon, AdminGroup group, int order)
    {
        SectionLabel = label;
        return this;
    }

    public void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile) => Tiles.Add(tile);
    public void RecentlyEdited(Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>> source) => Recent.Add(source);

    public IAdminSection Page(string path, string? label, PluginHandler handler)
    {
        Pages.Add(new(path, label, handler));
        return this;
    }

    public IAdminSection Link(string label, string path, string icon, string? group = null)
    {
        AdminLinks.Add(new(label, path, icon, group));
        return this;
    }

    public void Add(SettingSpec spec) => Settings.Add(new(spec.Key, spec.Label, "text", null, spec.Help, []));
    public void TextArea(string key, string label, string defaultValue, string? help) => Settings.Add(new(key, label, "textarea", defaultValue, help, []));
    public void Choice(string key, string label, string defaultValue, IReadOnlyList<FieldOption> options, string? help) => Settings.Add(new(key, label, "choice", defaultValue, help, options));
    public void Bool(string key, string label, bool defaultValue, string? help) => Settings.Add(new(key, label, "bool", defaultValue ? "true" : "false", help, []));

    /// <summary>Matches a path against a pattern whose <c>{name}</c> segments take any one segment; null when it does not match.</summary>
    public static Dictionary<string, string>? Match(string pattern, string path)
    {
        var p = pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var s = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != s.Length) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < p.Length; i++)
        {
            if (p[i].StartsWith('{') && p[i].EndsWith('}')) values[p[i][1..^1]] = Uri.UnescapeDataString(s[i]);
            else if (!string.Equals(p[i], s[i], StringComparison.OrdinalIgnoreCase)) return null;
        }
        return values;
    }
}
