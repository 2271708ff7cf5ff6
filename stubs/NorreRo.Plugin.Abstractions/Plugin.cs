// Stand-in for the CMS host's plug-in SDK (not the real one): entry point, registration and specs.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

public interface IPlugin
{
    void Configure(IPluginBuilder b);
}

public delegate Task<PluginResult> PluginHandler(IPluginContext ctx, CancellationToken ct);

public interface IPluginBuilder
{
    IDataBuilder Data { get; }
    ISettingsBuilder Settings { get; }
    IAdminBuilder Admin { get; }
    void Strings(string lang, IReadOnlyDictionary<string, string> texts);
    void TemplatePart(TemplatePartSpec part);
    void Route(string pattern, PluginHandler handler, PublicRouteOptions options);
    void Block(BlockSpec spec, PluginHandler handler);
    void MenuElement(MenuElementSpec spec, Func<IPluginContext, CancellationToken, Task<MenuEntry>> build);
    void Sitemap(Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>> source);
    void LinkTargets(string groupLabel, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> source);
    void MediaReferences(Func<IPluginContext, CancellationToken, Task<IEnumerable<string>>> source);
    void On(string name, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> handler);
    void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler);
    void Api(string method, string path, PluginHandler handler, ApiRouteOptions options);
}

public interface IAdminBuilder
{
    IAdminSection Section(string label, string icon, AdminGroup group, int order);
    void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile);
    void RecentlyEdited(Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>> source);
}

public interface IAdminSection
{
    IAdminSection Page(string path, string? label, PluginHandler handler);
    IAdminSection Link(string label, string path, string icon, string? group = null);
}

public enum AdminGroup { Content }

public enum PluginMethod { Get }

public class PublicRouteOptions
{
    public PluginMethod Methods { get; init; }
}

public enum ApiAccess { Read, Write }

public record ApiRouteOptions
{
    public ApiAccess Access { get; init; }
    public string? Summary { get; init; }
    public string? Example { get; init; }
}

/// <summary>Changes is true for operations that change data, UndoOnly for those reached only as an undo.</summary>
public record PluginOperationSpec(string Name, string Description, string Example, bool Changes, bool Confirm, bool UndoOnly);

public record TemplatePlaceholder(string Name, string Label, bool IsHtml);

public record TemplatePartSpec(string Name, string Label, string Default)
{
    public string? Help { get; init; }
    public IReadOnlyList<TemplatePlaceholder> Placeholders { get; init; } = [];
}

public enum FieldKind { Text, Select }

public record FieldOption(string Value, string Label);

public record FieldSpec(string Key, string Label, FieldKind Kind = FieldKind.Text)
{
    public string? Default { get; init; }
    public string? Help { get; init; }
    public IReadOnlyList<FieldOption> Options { get; init; } = [];
}

public record BlockSpec(string Key, string Label, string Description)
{
    public string? Category { get; init; }
    public string? IconSvg { get; init; }
    public IReadOnlyList<FieldSpec> Fields { get; init; } = [];
}

public record MenuElementSpec(string Key, string Label)
{
    public string? Help { get; init; }
    public string? Icon { get; init; }
}

public record MenuEntry(string Label, string Url)
{
    public string? Icon { get; init; }
    public string? Html { get; init; }
    public IReadOnlyList<MenuEntry> Children { get; init; } = [];
}

public record SitemapEntry(string Url, DateTime? LastModified);

public record LinkTarget(string Title, string Url);

public record RecentItem(string Icon, string Title, bool Published, DateTime Updated, string Url);
