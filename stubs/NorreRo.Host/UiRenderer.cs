// Stand-in for the CMS host (not the real host): each admin UI node as plain HTML. Forms post back to
// the same URL with its query string, a confirm text asks with confirm() first.
using System.Text;
using System.Text.Json;
using NorreRo.Plugin.Abstractions;
using static NorreRo.Host.Esc;

namespace NorreRo.Host;

public static class UiRenderer
{
    public static string Render(UiNode? node) => node is null ? "" : Write(new StringBuilder(), node).ToString();

    private static string All(IEnumerable<UiNode?> nodes) => string.Concat(nodes.Select(Render));

    private static string Tone(UiTone tone) => "tone-" + tone.ToString().ToLowerInvariant();

    private static string Kind(UiButtonKind kind) => "btn btn-" + kind.ToString().ToLowerInvariant();

    private static string Icon(string? icon) => string.IsNullOrEmpty(icon) ? "" : $"<i class=\"ti {HtmlEncode(icon)}\" aria-hidden=\"true\"></i> ";

    private static string Confirm(string? text) =>
        string.IsNullOrEmpty(text) ? "" : $" onclick=\"return confirm({HtmlEncode(JsonSerializer.Serialize(text))})\"";

    private static string Attr(string name, string? value) => value is null ? "" : $" {name}=\"{HtmlEncode(value)}\"";

    private static string Help(string? help) => help is null ? "" : $"<small class=\"help\">{HtmlEncode(help)}</small>";

    private static string Field(string label, string control, string? help) =>
        $"<label class=\"field\"><span>{HtmlEncode(label)}</span>{control}{Help(help)}</label>";

    private static StringBuilder Write(StringBuilder sb, UiNode node) => node switch
    {
        UiStack s => sb.Append($"<div class=\"ui-stack\">{All(s.Items)}</div>"),
        UiInline s => sb.Append($"<div class=\"ui-inline\">{All(s.Items)}</div>"),
        UiCard c => sb.Append($"<section class=\"card\">{(c.Title is null ? "" : $"<h2>{HtmlEncode(c.Title)}</h2>")}{All(c.Items)}</section>"),
        UiFormActions a => sb.Append($"<div class=\"form-actions\">{All(a.Items)}</div>"),
        UiColumns c => sb.Append($"<div class=\"ui-columns\"><div>{All(c.Main)}</div><aside>{All(c.Side)}</aside></div>"),
        UiPageHead h => sb.Append($"<div class=\"page-head\">{(h.Title is null ? "" : $"<h2>{HtmlEncode(h.Title)}</h2>")}"
            + $"{(h.Subtitle is null ? "" : $"<p class=\"muted\">{HtmlEncode(h.Subtitle)}</p>")}<div class=\"ui-inline\">{All(h.Actions)}</div></div>"),
        UiDialog d => sb.Append($"<dialog id=\"{HtmlEncode(d.Id)}\"><form method=\"dialog\" class=\"dialog-close\"><button class=\"btn\" aria-label=\"close\">×</button></form>"
            + $"<h2>{HtmlEncode(d.Title)}</h2>{All(d.Items)}</dialog>"),
        UiHtml h => sb.Append(h.Html),
        UiText t => sb.Append(t.Inline ? "<span>" : "<p>").Append(t.Strong ? $"<strong>{HtmlEncode(t.Text)}</strong>" : HtmlEncode(t.Text)).Append(t.Inline ? "</span>" : "</p>"),
        UiMuted m => sb.Append($"<p class=\"muted\">{HtmlEncode(m.Text)}</p>"),
        UiBadge b => sb.Append($"<span class=\"badge {Tone(b.Tone)}\">{HtmlEncode(b.Text)}</span>"),
        UiAlert a => sb.Append($"<div class=\"alert {Tone(a.Tone)}\" role=\"alert\">{HtmlEncode(a.Text)}</div>"),
        UiLink l => sb.Append($"<a href=\"{HtmlEncode(l.Url)}\"{(l.NewTab ? " target=\"_blank\" rel=\"noopener\"" : "")}>{HtmlEncode(l.Text)}</a>"),
        UiKeyValue kv => sb.Append("<dl class=\"kv\">").Append(string.Concat(kv.Pairs.Select(p => $"<dt>{HtmlEncode(p.Key)}</dt><dd>{HtmlEncode(p.Value)}</dd>"))).Append("</dl>"),
        UiStat s => sb.Append($"<a class=\"stat {Tone(s.Tone)}\" href=\"{HtmlEncode(s.Url)}\"><span>{HtmlEncode(s.Label)}</span><strong>{HtmlEncode(s.Value)}</strong>"
            + $"{(s.Note is null ? "" : $"<small>{HtmlEncode(s.Note)}</small>")}</a>"),
        UiTabs t => sb.Append("<nav class=\"tabs\">").Append(string.Concat(t.Tabs.Select(x =>
            $"<a href=\"{HtmlEncode(x.Url)}\"{(x.Active ? " class=\"active\" aria-current=\"page\"" : "")}>{HtmlEncode(x.Label)}</a>"))).Append("</nav>"),
        UiTable t => Table(sb, t),
        UiButton b => sb.Append(b.Href is not null
            ? $"<a class=\"{Kind(b.Kind)}\" href=\"{HtmlEncode(b.Href)}\"{Attr("title", b.Label)}>{Icon(b.Icon)}{HtmlEncode(b.Label)}</a>"
            : $"<button type=\"{(b.NoSubmit ? "button" : "submit")}\" class=\"{Kind(b.Kind)}\"{string.Concat((b.Data ?? new Dictionary<string, string>()).Select(d => Attr("data-" + d.Key, d.Value)))}>"
              + $"{Icon(b.Icon)}{HtmlEncode(b.Label)}</button>"),
        UiAction a => sb.Append("<form method=\"post\" class=\"ui-action\">")
            .Append(string.Concat(a.Fields.Select(f => $"<input type=\"hidden\"{Attr("name", f.Key)}{Attr("value", f.Value)}>")))
            .Append($"<button type=\"submit\" class=\"{Kind(a.Kind)}\"{Attr("title", a.Label)}{Confirm(a.Confirm)}>{Icon(a.Icon)}{HtmlEncode(a.Label)}</button></form>"),
        UiSubmit s => sb.Append($"<button type=\"submit\" class=\"{Kind(s.Kind)}\"{Attr("name", s.Name)}{Attr("value", s.Action)}{Confirm(s.Confirm)}>{Icon(s.Icon)}{HtmlEncode(s.Label)}</button>"),
        UiInput i => sb.Append(Field(i.Label, $"<input type=\"{(i.Type == UiInputType.Number ? "number" : "text")}\"{Attr("name", i.Name)}{Attr("id", i.Id)}"
            + $"{Attr("value", i.Value)}{Attr("placeholder", i.Placeholder)}{(i.Required ? " required" : "")}>", i.Help)),
        UiTextArea t => sb.Append(Field(t.Label, $"<textarea{Attr("name", t.Name)} rows=\"{t.Rows}\"{Attr("placeholder", t.Placeholder)}>\n{HtmlEncode(t.Value)}</textarea>", t.Help)),
        UiRichText r => sb.Append(Field(r.Label, $"<textarea{Attr("name", r.Name)} rows=\"20\" class=\"rich\">\n{HtmlEncode(r.Value)}</textarea>", null)),
        UiCheckbox c => sb.Append($"<label class=\"check\"><input type=\"checkbox\"{Attr("name", c.Name)} value=\"1\"{(c.Checked ? " checked" : "")}> {HtmlEncode(c.Label)}</label>"),
        UiSelect s => sb.Append(Field(s.Label, $"<select{Attr("name", s.Name)}{Attr("id", s.Id)}>" + string.Concat(s.Options.Select(o =>
            $"<option{Attr("value", o.Value)}{(o.Value == s.Value ? " selected" : "")}>{HtmlEncode(o.Label)}</option>")) + "</select>", s.Help)),
        UiHidden h => sb.Append($"<input type=\"hidden\"{Attr("name", h.Name)}{Attr("value", h.Value)}>"),
        UiFile f => sb.Append(Field(f.Label, $"<input type=\"file\"{Attr("name", f.Name)}{Attr("accept", f.Accept)}{(f.Required ? " required" : "")}>", null)),
        UiForm f => sb.Append($"<form method=\"post\"{Attr("id", f.Id)} class=\"ui-form{(f.Narrow ? " narrow" : "")}\"{(f.Upload ? " enctype=\"multipart/form-data\"" : "")}>")
            .Append(string.Concat((f.Hidden ?? new Dictionary<string, string>()).Select(h => $"<input type=\"hidden\"{Attr("name", h.Key)}{Attr("value", h.Value)}>")))
            .Append(All(f.Items)).Append("</form>"),
        _ => sb.Append(HtmlEncode(node.ToString())),
    };

    /// <summary>A table; its search box hides the rows whose search text lacks what is typed.</summary>
    private static StringBuilder Table(StringBuilder sb, UiTable t)
    {
        if (t.SearchPlaceholder is not null)
            sb.Append($"<input type=\"search\" class=\"table-search\"{Attr("placeholder", t.SearchPlaceholder)} oninput=\"for(const r of this.nextElementSibling.tBodies[0].rows)"
                + "r.hidden=!(r.dataset.search||r.textContent).toLowerCase().includes(this.value.toLowerCase())\">");
        sb.Append("<table class=\"data\"><thead><tr>")
            .Append(string.Concat(t.Columns.Select(c => $"<th{(c.AlignRight ? " class=\"right\"" : "")}>{HtmlEncode(c.Label)}</th>"))).Append("</tr></thead><tbody>");
        foreach (var row in t.Rows)
        {
            sb.Append($"<tr{Attr("data-search", row.SearchText)}>");
            for (var i = 0; i < row.Cells.Count; i++)
                sb.Append($"<td{(i < t.Columns.Count && t.Columns[i].AlignRight ? " class=\"right\"" : "")}>{Render(row.Cells[i])}</td>");
            sb.Append("</tr>");
        }
        if (t.Rows.Count == 0 && !string.IsNullOrEmpty(t.EmptyText))
            sb.Append($"<tr><td colspan=\"{t.Columns.Count}\" class=\"muted\">{HtmlEncode(t.EmptyText)}</td></tr>");
        return sb.Append("</tbody></table>").Append(All(t.Below));
    }
}

/// <summary>Escapes the five HTML special characters and leaves the rest of the text as it is.</summary>
public static class Esc
{
    public static string HtmlEncode(string? s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
