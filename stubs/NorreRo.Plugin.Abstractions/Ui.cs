// Stand-in for the CMS host's plug-in SDK (not the real one): the admin UI nodes and their builders.
namespace NorreRo.Plugin.Abstractions;

public enum UiTone { Neutral, Primary, Muted, Info, Success, Warning, Danger }

public enum UiButtonKind { Primary, Secondary, Danger }

public enum UiInputType { Text, Number }

public abstract record UiNode
{
    public static implicit operator UiNode(string text) => new UiText(text) { Inline = true };
}

public sealed record UiStack(IReadOnlyList<UiNode> Items) : UiNode;
public sealed record UiInline(IReadOnlyList<UiNode> Items) : UiNode;
public sealed record UiCard(string? Title, IReadOnlyList<UiNode> Items) : UiNode;
public sealed record UiFormActions(IReadOnlyList<UiNode> Items) : UiNode;
public sealed record UiColumns(IReadOnlyList<UiNode> Main, IReadOnlyList<UiNode> Side) : UiNode;
public sealed record UiPageHead(string? Title, string? Subtitle, IReadOnlyList<UiNode> Actions) : UiNode;
public sealed record UiDialog(string Id, string Title, IReadOnlyList<UiNode> Items) : UiNode;
public sealed record UiHtml(string Html) : UiNode;
public sealed record UiMuted(string Text) : UiNode;
public sealed record UiBadge(string Text, UiTone Tone) : UiNode;
public sealed record UiAlert(string Text, UiTone Tone) : UiNode;
public sealed record UiLink(string Url, string Text, bool NewTab) : UiNode;
public sealed record UiKeyValue(IReadOnlyList<(string Key, string Value)> Pairs) : UiNode;
public sealed record UiTabs(IReadOnlyList<UiTab> Tabs) : UiNode;
public sealed record UiTab(string Label, string Url, bool Active);
public sealed record UiOption(string Value, string Label);
public sealed record UiColumn(string Label, bool AlignRight);
public sealed record UiRow(string? SearchText, IReadOnlyList<UiNode?> Cells);
public sealed record UiStat(string Label, string Value, string? Note, UiTone Tone, string Url) : UiNode;
public sealed record UiSubmit(string Label, UiButtonKind Kind, string Name, string? Action, string? Confirm, string? Icon, bool Small) : UiNode;
public sealed record UiRichText(string Name, string Label, string Value) : UiNode;
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiNode;
public sealed record UiHidden(string Name, string Value) : UiNode;

public sealed record UiText(string Text) : UiNode
{
    public bool Inline { get; init; }
    public bool Strong { get; init; }
}

public sealed record UiButton(string Label, UiButtonKind Kind, string? Icon, bool Small) : UiNode
{
    public string? Href { get; init; }
    public bool IconOnly { get; init; }
    public bool NoSubmit { get; init; }
    public IReadOnlyDictionary<string, string>? Data { get; init; }
}

/// <summary>A small POST form that sends its fields back to the page it stands on.</summary>
public sealed record UiAction(string Label, IReadOnlyDictionary<string, string> Fields, UiButtonKind Kind, string? Confirm, string? Icon) : UiNode
{
    public bool WithLabel { get; init; }
}

public sealed record UiInput(string Name, string Label, string Value, UiInputType Type) : UiNode
{
    public string? Id { get; init; }
    public bool Required { get; init; }
    public string? Placeholder { get; init; }
    public string? Help { get; init; }
}

public sealed record UiTextArea(string Name, string Label, string Value, int Rows) : UiNode
{
    public string? Placeholder { get; init; }
    public string? Help { get; init; }
}

public sealed record UiSelect(string Name, string Label, string Value, IReadOnlyList<UiOption> Options) : UiNode
{
    public string? Id { get; init; }
    public string? Help { get; init; }
}

public sealed record UiFile(string Name, string Label, string Accept) : UiNode
{
    public bool Required { get; init; }
}

public sealed record UiForm(IReadOnlyList<UiNode> Items) : UiNode
{
    public string? Id { get; init; }
    public IReadOnlyDictionary<string, string>? Hidden { get; init; }
    public bool Narrow { get; init; }
    public bool Upload { get; init; }
}

public sealed record UiTable(IReadOnlyList<UiColumn> Columns, IReadOnlyList<UiRow> Rows, string? SearchPlaceholder, int PageSize, string? EmptyText) : UiNode
{
    public IReadOnlyList<UiNode> Below { get; init; } = [];
}

/// <summary>Builders of the admin UI; params arrays may hold nulls, which are skipped.</summary>
public static class Ui
{
    private static UiNode[] Some(IEnumerable<UiNode?> items) => items.OfType<UiNode>().ToArray();

    public static UiStack Stack(params UiNode?[] items) => new(Some(items));
    public static UiInline Inline(params UiNode?[] items) => new(Some(items));
    public static UiCard Card(params UiNode?[] items) => new(null, Some(items));
    public static UiCard Card(string title, params UiNode?[] items) => new(title, Some(items));
    public static UiForm Form(params UiNode?[] items) => new(Some(items));
    public static UiFormActions FormActions(params UiNode?[] items) => new(Some(items));
    public static UiColumns Columns(IEnumerable<UiNode?> main, IEnumerable<UiNode?> side) => new(Some(main), Some(side));
    public static UiPageHead PageHead(string? title, string? subtitle, params UiNode?[] actions) => new(title, subtitle, Some(actions));
    public static UiDialog Dialog(string id, string title, params UiNode?[] items) => new(id, title, Some(items));
    public static UiHtml Html(string html) => new(html);
    public static UiText Text(string text) => new(text);
    public static UiMuted Muted(string text) => new(text);
    public static UiBadge Badge(string text, UiTone tone) => new(text, tone);
    public static UiAlert Alert(string text, UiTone tone) => new(text, tone);
    public static UiLink Link(string url, string text, bool newTab) => new(url, text, newTab);
    public static UiKeyValue KeyValue(params (string, string)[] pairs) => new(pairs);
    public static UiStat Stat(string label, string value, string? note, UiTone tone, string url) => new(label, value, note, tone, url);
    public static UiTabs Tabs(params UiTab[] tabs) => new(tabs);
    public static UiTab Tab(string label, string url, bool active) => new(label, url, active);

    public static UiTable Table(IReadOnlyList<UiColumn> columns, IEnumerable<UiRow> rows, string? searchPlaceholder,
        int pageSize = 0, string? emptyText = null) => new(columns, rows.ToList(), searchPlaceholder, pageSize, emptyText);

    public static UiColumn Column(string label, bool alignRight = false) => new(label, alignRight);
    public static UiRow Row(params UiNode?[] cells) => new(null, cells);
    public static UiRow RowFor(string searchText, params UiNode?[] cells) => new(searchText, cells);

    public static UiButton Button(string label, string url, UiButtonKind kind = UiButtonKind.Secondary, string? icon = null,
        bool small = false) => new(label, kind, icon, small) { Href = url };

    public static UiAction Action(string label, string action, string id, UiButtonKind kind, string? confirm, string icon)
        => new(label, new Dictionary<string, string> { ["action"] = action, ["id"] = id }, kind, confirm, icon);

    public static UiAction Action(string label, IReadOnlyDictionary<string, string> fields, UiButtonKind kind, string? confirm,
        string icon) => new(label, fields, kind, confirm, icon);

    public static UiSubmit Submit(string label, UiButtonKind kind = UiButtonKind.Primary, string name = "action",
        string? action = null, string? confirm = null, string? icon = null, bool small = false)
        => new(label, kind, name, action, confirm, icon, small);

    public static UiInput Input(string name, string label, string value, UiInputType type = UiInputType.Text) => new(name, label, value, type);
    public static UiTextArea TextArea(string name, string label, string value, int rows) => new(name, label, value, rows);
    public static UiRichText RichText(string name, string label, string value) => new(name, label, value);
    public static UiCheckbox Checkbox(string name, string label, bool @checked) => new(name, label, @checked);
    public static UiSelect Select(string name, string label, string value, params UiOption[] options) => new(name, label, value, options);
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiHidden Hidden(string name, string value) => new(name, value);
    public static UiFile File(string name, string label, string accept) => new(name, label, accept);
}
