/*
 * Builds the HTML pieces of a documentation section and wraps them into a finished page response.
 * The builders read a DocsView, using its page tree, the current node, URLs, versions and
 * translated labels through its context, and return HTML fragments or "" when there is nothing to
 * show. Those fragments fill the placeholders of four editable template parts, whose defaults and
 * placeholder names are registered in RegisterParts. Page then puts the filled body inside the
 * wrappers that the bundled stylesheet targets. It adds the custom CSS, the script tag and an
 * optional robots noindex entry. The class names in the builders, the templates and Css depend on
 * each other, so renaming one side breaks layout or styling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorreRo.Plugin.Docs;

/// <summary>Templates &amp; markup builders. Every constant is seeded verbatim as the default part, every placeholder lists its meaning.</summary>
internal static class DocsHtml
{
    /// <summary>
    /// Placeholder names for the "page" part. RegisterParts turns each name into a
    /// TemplatePlaceholder with the label key "docs.ph." plus the name, and its third argument is
    /// true exactly for names ending in "_html". This list should match the names PageDefault uses.
    /// </summary>
    public static readonly string[] PagePlaceholders =
    {
        "title", "summary", "updated", "nav_label", "crumbs_html", "notice_html",
        "sidebar_html", "search_html", "versions_html", "content_html", "children_html",
        "toc_html", "prevnext_html", "edit_html"
    };

    /// <summary>
    /// Placeholder names for the "home" (landing) part. It has no crumbs, because HomeDefault shows
    /// none, and sections_html receives the output of Sections.
    /// </summary>
    public static readonly string[] HomePlaceholders =
        { "title", "intro", "nav_label", "search_html", "versions_html", "sidebar_html", "notice_html", "sections_html" };

    /// <summary>
    /// Placeholder names for the "search" results part, which count and results_html fill.
    /// </summary>
    public static readonly string[] SearchPlaceholders =
        { "title", "count", "nav_label", "crumbs_html", "search_html", "versions_html", "sidebar_html", "results_html" };

    /// <summary>
    /// Placeholder names for the "searchbox" part, filled one for one by SearchBox.
    /// </summary>
    public static readonly string[] SearchBoxPlaceholders = { "action", "q", "placeholder", "label", "button" };

    /// <summary>
    /// The toc_html condition is used twice. It adds docs-has-toc, which switches the grid to three
    /// columns, and it emits the right-hand aside only when there is a TOC. Because Toc returns ""
    /// for fewer than two entries, a page with a single heading gets the two-column layout. The
    /// hidden checkbox must stay a preceding sibling of .docs-sidebar inside .docs-layout, because
    /// the narrow-screen CSS uses the "~" sibling selector to toggle the sidebar.
    /// </summary>
    public const string PageDefault =
        "<div class=\"docs-layout{{#if toc_html}} docs-has-toc{{/if}}\">\r\n" +
        "<input type=\"checkbox\" id=\"docs-nav-open\" class=\"docs-nav-cb\">\r\n" +
        "<label for=\"docs-nav-open\" class=\"docs-nav-btn\">{{nav_label}}</label>\r\n" +
        "<aside class=\"docs-sidebar\">{{search_html}}{{versions_html}}{{sidebar_html}}</aside>\r\n" +
        "<article class=\"docs-main\">\r\n{{crumbs_html}}\r\n{{notice_html}}\r\n" +
        "<header class=\"docs-head\"><h1>{{title}}</h1>{{#if summary}}<p class=\"docs-lead\">{{summary}}</p>{{/if}}</header>\r\n" +
        "<div class=\"docs-content\">{{content_html}}</div>\r\n{{children_html}}\r\n" +
        "<footer class=\"docs-foot\">{{#if updated}}<span class=\"docs-updated\">{{updated}}</span>{{/if}}{{edit_html}}</footer>\r\n" +
        "{{prevnext_html}}\r\n</article>\r\n{{#if toc_html}}<aside class=\"docs-toc\">{{toc_html}}</aside>{{/if}}\r\n</div>";

    /// <summary>
    /// The search box sits in the hero here, not in the sidebar. The .docs-hero .docs-search rules
    /// make it larger. On narrow screens, a sidebar without a .docs-search child is hidden as a
    /// whole until the checkbox is checked.
    /// </summary>
    public const string HomeDefault =
        "<div class=\"docs-layout\">\r\n" +
        "<input type=\"checkbox\" id=\"docs-nav-open\" class=\"docs-nav-cb\">\r\n" +
        "<label for=\"docs-nav-open\" class=\"docs-nav-btn\">{{nav_label}}</label>\r\n" +
        "<aside class=\"docs-sidebar\">{{versions_html}}{{sidebar_html}}</aside>\r\n" +
        "<div class=\"docs-main\">\r\n<header class=\"docs-hero\"><h1>{{title}}</h1>{{#if intro}}<p class=\"docs-lead\">{{intro}}</p>{{/if}}{{search_html}}</header>\r\n" +
        "{{notice_html}}\r\n{{sections_html}}\r\n</div>\r\n</div>";

    /// <summary>
    /// The count paragraph appears only when count is non-empty. The search box is in the main
    /// column, above the results.
    /// </summary>
    public const string SearchDefault =
        "<div class=\"docs-layout\">\r\n" +
        "<input type=\"checkbox\" id=\"docs-nav-open\" class=\"docs-nav-cb\">\r\n" +
        "<label for=\"docs-nav-open\" class=\"docs-nav-btn\">{{nav_label}}</label>\r\n" +
        "<aside class=\"docs-sidebar\">{{versions_html}}{{sidebar_html}}</aside>\r\n" +
        "<div class=\"docs-main\">\r\n{{crumbs_html}}\r\n<header class=\"docs-head\"><h1>{{title}}</h1></header>\r\n" +
        "{{search_html}}\r\n{{#if count}}<p class=\"docs-count\">{{count}}</p>{{/if}}\r\n{{results_html}}\r\n</div>\r\n</div>";

    /// <summary>
    /// A GET form whose field name is always "q". SearchBox supplies the action, the current query
    /// and the translated texts.
    /// </summary>
    public const string SearchBoxDefault =
        "<form class=\"docs-search\" action=\"{{action}}\" method=\"get\" role=\"search\">" +
        "<input type=\"search\" name=\"q\" value=\"{{q}}\" placeholder=\"{{placeholder}}\" aria-label=\"{{label}}\">" +
        "<button type=\"submit\">{{button}}</button></form>";

    /// <summary>
    /// Every colour, radius and offset is read through --d-* custom properties declared on .docs.
    /// Each one first tries a --docs-* variable, then a theme variable, then a literal fallback, so
    /// the builders' output must sit inside the .docs element that Page writes. --d-top adds the
    /// admin bar height to the sticky offset, and it is used both for the sticky sidebar and TOC
    /// and for the heading scroll-margin, so anchor jumps stop below them. Below 1180px the TOC is
    /// hidden. Below 860px there is a single column and the checkbox button toggles the sidebar.
    /// </summary>
    public const string Css =
        ".container.docs-container{max-width:var(--docs-width,1360px);width:100%}\r\n" +
        ".docs{--d-line:var(--docs-line,var(--line,rgba(127,127,127,.22)));--d-accent:var(--docs-accent,var(--accent,#2563eb));" +
        "--d-on-accent:var(--docs-on-accent,#fff);--d-soft:var(--docs-soft,rgba(127,127,127,.07));" +
        "--d-code-bg:var(--docs-code-bg,rgba(127,127,127,.1));--d-radius:var(--docs-radius,10px);" +
        "--d-top:calc(var(--mat-adminbar-h,0px) + var(--docs-sticky-top,84px));color:inherit}\r\n" +
        ".docs-layout{display:grid;grid-template-columns:minmax(0,260px) minmax(0,1fr);gap:40px;align-items:start}\r\n" +
        ".docs-layout.docs-has-toc{grid-template-columns:minmax(0,260px) minmax(0,1fr) minmax(0,220px)}\r\n" +
        ".docs-sidebar,.docs-toc{position:sticky;top:var(--d-top);max-height:calc(100vh - var(--d-top) - 16px);overflow-y:auto;overflow-x:hidden;font-size:.93em;" +
        "padding:0 14px 16px 0;scrollbar-gutter:stable;scrollbar-width:thin;scrollbar-color:transparent transparent}\r\n" +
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
        ".docs-code{position:relative;margin:0 0 1.2em}.docs-code pre{margin:0;padding:14px 16px;border-radius:var(--d-radius);background:var(--docs-pre-bg,#0f172a);" +
        "color:var(--docs-pre-fg,#e2e8f0);overflow:auto;line-height:1.55;font-size:.9em}\r\n" +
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
        ".docs-card{display:flex;flex-direction:column;gap:6px;padding:20px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit;" +
        "background:var(--docs-card-bg,transparent);transition:border-color .15s,transform .15s}\r\n" +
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

    /// <summary>Escapes HTML special characters.</summary>
    public static string HtmlEscape(string s) => DocsMarkdown.EscapeHtml(s);

    /// <summary>Left navigation. Root sections and the current path are open, the current page is marked active.</summary>
    public static string Sidebar(DocsView v, DocNode? current)
    {
        // An empty tree returns "", so the sidebar has neither a nav nor the home link.
        if (v.Tree.Roots.Count == 0) return "";
        // Holds the page ids of the current node and of all its ancestors. For a page C under B
        // under root A, this gives {A, B, C}. Item expands only the branches in this set. Without
        // a current page, as on the home or search view, the set is empty and only the root
        // sections open.
        var open = current == null
            ? new HashSet<long>()
            : current.Ancestors().Select(a => a.Page.Id).Append(current.Page.Id).ToHashSet();
        var sb = new StringBuilder("<nav class=\"docs-nav\" aria-label=\"" + HtmlEscape(v.Ctx.T("docs.nav.label")) + "\">");
        // The home link is marked current only on the landing view, that is, with no current page
        // and not on search.
        sb.Append($"<a class=\"docs-nav-home{(current == null && !v.IsSearch ? " docs-current" : "")}\" href=\"{HtmlEscape(v.Home)}\">{HtmlEscape(DocsSettings.TitleOf(v.Ctx))}</a>");
        sb.Append("<ul class=\"docs-nav-root\">");
        foreach (var root in v.Tree.Roots) Item(sb, v, root, current, open);
        return sb.Append("</ul></nav>").ToString();
    }

    /// <summary>
    /// Writes one tree node recursively. Depth 0 gets docs-nav-section and deeper nodes get
    /// docs-nav-page. docs-draft is added for unpublished pages, which the CSS fades and
    /// italicises. A leaf is a plain li, while a branch places its link inside a details/summary
    /// pair.
    /// </summary>
    private static void Item(StringBuilder sb, DocsView v, DocNode n, DocNode? current, HashSet<long> open)
    {
        bool isCur = current != null && n.Page.Id == current.Page.Id;
        string cls = (n.Depth == 0 ? "docs-nav-section" : "docs-nav-page") + (isCur ? " docs-current" : "") + (n.Page.Published ? "" : " docs-draft");
        string link = $"<a href=\"{HtmlEscape(v.PageUrl(n))}\"{(isCur ? " aria-current=\"page\"" : "")}>{HtmlEscape(n.Page.Title)}</a>";
        if (n.Children.Count == 0)
        {
            sb.Append($"<li class=\"{cls}\">{link}</li>");
            return;
        }
        // Root branches (sections) always open; deeper ones only expand when they contain the current page.
        bool isOpen = n.Depth == 0 || open.Contains(n.Page.Id);
        // The page link itself sits in the summary, and the CSS highlights
        // .docs-current>details>summary>a. Branches additionally carry docs-has-kids.
        sb.Append($"<li class=\"{cls} docs-has-kids\"><details{(isOpen ? " open" : "")}><summary>{link}</summary><ul>");
        foreach (var ch in n.Children) Item(sb, v, ch, current, open);
        sb.Append("</ul></details></li>");
    }

    /// <summary>Breadcrumbs leading to the current page.</summary>
    public static string Crumbs(DocsView v, DocNode? current, string? last = null)
    {
        // The first crumb is always the docs home, labelled with the configured title. If neither
        // a current page nor last is given, it is the only crumb.
        var sb = new StringBuilder("<nav class=\"docs-crumbs\" aria-label=\"" + HtmlEscape(v.Ctx.T("docs.crumbs")) + "\"><ol>");
        sb.Append($"<li><a href=\"{HtmlEscape(v.Home)}\">{HtmlEscape(DocsSettings.TitleOf(v.Ctx))}</a></li>");
        if (current != null)
        {
            // The Ancestors sequence is reversed before output, because the crumbs must run from
            // the root section down to the direct parent.
            foreach (var a in current.Ancestors().Reverse())
                sb.Append($"<li><a href=\"{HtmlEscape(v.PageUrl(a))}\">{HtmlEscape(a.Page.Title)}</a></li>");
            // The current page is the last crumb, unlinked and marked with aria-current.
            sb.Append($"<li aria-current=\"page\">{HtmlEscape(current.Page.Title)}</li>");
        }
        else if (last != null)
        {
            // last gives a view without a page, such as search, an unlinked final crumb of its
            // own.
            sb.Append($"<li aria-current=\"page\">{HtmlEscape(last)}</li>");
        }
        return sb.Append("</ol></nav>").ToString();
    }

    /// <summary>Table of contents on the right. Empty when there are fewer than two entries.</summary>
    public static string Toc(IPluginContext ctx, IReadOnlyList<TocEntry> toc)
    {
        // A TOC with zero or one entry is suppressed. The empty string then also removes the TOC
        // column through the template condition.
        if (toc.Count < 2) return "";
        var sb = new StringBuilder($"<nav class=\"docs-toc-nav\" aria-label=\"{HtmlEscape(ctx.T("docs.toc"))}\"><p class=\"docs-toc-title\">{HtmlEscape(ctx.T("docs.toc"))}</p><ul>");
        // The entry level becomes a class such as docs-l2 or docs-l3, and the CSS indents docs-l3.
        // The escaped id is used as the in-page fragment target.
        foreach (var e in toc) sb.Append($"<li class=\"docs-l{e.Level}\"><a href=\"#{HtmlEscape(e.Id)}\">{HtmlEscape(e.Text)}</a></li>");
        return sb.Append("</ul></nav>").ToString();
    }

    /// <summary>Previous/next navigation in the flat order (depth-first).</summary>
    public static string PrevNext(DocsView v, DocNode current)
    {
        var flat = v.Tree.Flat;
        // The current page is found by Page.Id in the depth-first flat list. This is a linear scan
        // over a copied list. An id that is not in the list gives -1 and no pager.
        int i = flat.ToList().FindIndex(n => n.Page.Id == current.Page.Id);
        if (i < 0) return "";
        var prev = i > 0 ? flat[i - 1] : null;
        var next = i + 1 < flat.Count ? flat[i + 1] : null;
        // A single-page documentation set has neither neighbour, so no pager is rendered.
        if (prev == null && next == null) return "";
        var sb = new StringBuilder("<nav class=\"docs-pager\" aria-label=\"" + HtmlEscape(v.Ctx.T("docs.pager")) + "\">");
        // A missing side writes an empty span. The CSS hides empty spans and pins .docs-next to
        // column 2, so a lone next link still sits on the right. On the first page the output is
        // therefore an empty span followed by the next link.
        sb.Append(prev == null ? "<span></span>" : $"<a class=\"docs-prev\" href=\"{HtmlEscape(v.PageUrl(prev))}\" rel=\"prev\"><span>{HtmlEscape(v.Ctx.T("docs.prev"))}</span><strong>{HtmlEscape(prev.Page.Title)}</strong></a>");
        sb.Append(next == null ? "<span></span>" : $"<a class=\"docs-next\" href=\"{HtmlEscape(v.PageUrl(next))}\" rel=\"next\"><span>{HtmlEscape(v.Ctx.T("docs.next"))}</span><strong>{HtmlEscape(next.Page.Title)}</strong></a>");
        return sb.Append("</nav>").ToString();
    }

    /// <summary>Child pages of a section below the content.</summary>
    public static string Children(DocsView v, DocNode n)
    {
        // Pages without children get no list, so the children_html placeholder stays empty.
        if (n.Children.Count == 0) return "";
        var sb = new StringBuilder("<section class=\"docs-children\"><h2 class=\"docs-children-title\">" + HtmlEscape(v.Ctx.T("docs.inSection")) + "</h2><ul>");
        foreach (var c in n.Children)
            sb.Append($"<li><a href=\"{HtmlEscape(v.PageUrl(c))}\"><strong>{HtmlEscape(c.Page.Title)}</strong>{(c.Page.Summary.Length > 0 ? $"<span>{HtmlEscape(c.Page.Summary)}</span>" : "")}</a></li>");
        return sb.Append("</ul></section>").ToString();
    }

    /// <summary>Card or list display for the root sections (landing page).</summary>
    public static string Sections(DocsView v, string layout, int limit = 0)
    {
        // A limit of 0 or less shows all root sections. With 5 roots and limit 3, only the first 3
        // are rendered.
        var roots = limit > 0 ? v.Tree.Roots.Take(limit).ToList() : v.Tree.Roots.ToList();
        if (roots.Count == 0)
            return "<p class=\"docs-empty\">" + HtmlEscape(v.Ctx.T("docs.empty")) + "</p>";
        // Any layout value other than "list", including an unknown one, produces cards.
        var sb = new StringBuilder(layout == "list" ? "<ul class=\"docs-section-list\">" : "<div class=\"docs-cards\">");
        foreach (var r in roots)
        {
            var ico = Icon(r.Page.Icon);
            // At most four child titles appear on a card. With 6 children, the card shows the
            // first four joined by " · ", followed by " …" because 6 > 4.
            var kids = r.Children.Take(4).ToList();
            if (layout == "list")
            {
                sb.Append($"<li><a href=\"{HtmlEscape(v.PageUrl(r))}\">{HtmlEscape(r.Page.Title)}</a>{(r.Page.Summary.Length > 0 ? $" <span>– {HtmlEscape(r.Page.Summary)}</span>" : "")}</li>");
            }
            else
            {
                sb.Append($"<a class=\"docs-card\" href=\"{HtmlEscape(v.PageUrl(r))}\">");
                // Icon has already reduced the value to a validated name or "", and an empty name
                // leaves out the icon span.
                if (ico.Length > 0) sb.Append($"<span class=\"docs-card-icon\" aria-hidden=\"true\"><i class=\"ti ti-{HtmlEscape(ico)}\"></i></span>");
                sb.Append($"<strong class=\"docs-card-title\">{HtmlEscape(r.Page.Title)}</strong>");
                if (r.Page.Summary.Length > 0) sb.Append($"<span class=\"docs-card-text\">{HtmlEscape(r.Page.Summary)}</span>");
                if (kids.Count > 0)
                    sb.Append("<span class=\"docs-card-sub\">" + string.Join(" · ", kids.Select(c => HtmlEscape(c.Page.Title))) + (r.Children.Count > kids.Count ? " …" : "") + "</span>");
                sb.Append("</a>");
            }
        }
        return sb.Append(layout == "list" ? "</ul>" : "</div>").ToString();
    }

    /// <summary>Tabler icon name from a page. Accepts either "bell" or the full "ti ti-bell" / "ti-bell" form.</summary>
    public static string Icon(string? icon)
    {
        // Normalises before validating. " TI TI-Bell " is lowercased and trimmed to "ti ti-bell".
        // Removing "ti " gives "ti-bell", and removing "ti-" gives "bell". The result is accepted
        // only if it is 1 to 40 characters of ASCII letters, digits or hyphens, and anything else,
        // including null, returns "".
        var s = (icon ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("ti ", StringComparison.Ordinal)) s = s[3..].Trim();
        if (s.StartsWith("ti-", StringComparison.Ordinal)) s = s[3..];
        return s.Length is > 0 and <= 40 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? s : "";
    }

    /// <summary>Version switcher. Shown only when there are at least two versions.</summary>
    public static string Versions(DocsView v, Func<DocVersion, string> target)
    {
        // With zero or one version there is nothing to switch, so nothing is rendered.
        if (v.Versions.Count < 2) return "";
        // The active version is matched by Name. If no entry matches, the summary shows the raw
        // v.Version string instead of its display name.
        var cur = v.Versions.FirstOrDefault(x => x.Name == v.Version);
        var sb = new StringBuilder($"<details class=\"docs-versions\"><summary><span>{HtmlEscape(v.Ctx.T("docs.version"))}</span> <strong>{HtmlEscape(cur?.Shown ?? v.Version)}</strong></summary><ul>");
        foreach (var x in v.Versions)
        {
            // The default version gets a translated tag, and the active one gets docs-current.
            // Each link's URL comes from the caller's target delegate.
            var tag = x.IsDefault ? " <em>" + HtmlEscape(v.Ctx.T("docs.versionCurrent")) + "</em>" : "";
            sb.Append($"<li{(x.Name == v.Version ? " class=\"docs-current\"" : "")}><a href=\"{HtmlEscape(target(x))}\">{HtmlEscape(x.Shown)}{tag}</a></li>");
        }
        return sb.Append("</ul></details>").ToString();
    }

    /// <summary>Search field (shared part).</summary>
    public static string SearchBox(IPluginContext ctx, string action, string q = "")
        => ctx.RenderPart("searchbox", new Dictionary<string, string>
        {
            ["action"] = action, ["q"] = q,
            ["placeholder"] = ctx.T("docs.search.placeholder"), ["label"] = ctx.T("docs.search"),
            ["button"] = ctx.T("docs.search.button")
        });

    /// <summary>Date in local time, formatted for the locale. Stored as UTC.</summary>
    public static string Date(DateTime utc, string locale)
    {
        // SpecifyKind marks the value as UTC so that ToLocalTime converts it even when its Kind
        // was Unspecified. The result uses the server's local time zone.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        // Only the exact locale "de" gets day.month.year. Every other locale gets year-month-day,
        // always formatted with the invariant culture.
        return locale == "de" ? local.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
                              : local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Final response: the own style plus the hidden-page noindex in the head.</summary>
    public static PluginResult Page(IPluginContext ctx, string title, string body,
        string? description = null, int status = 200, bool noIndex = false)
    {
        // Custom CSS from the settings is appended after the bundled Css, so at equal specificity
        // its rules come later and take precedence. Each "</style", matched case-insensitively,
        // becomes "<\/style", so the setting's text cannot end the style element early.
        var css = (ctx.Settings.Get(DocsSettings.CustomCss) ?? "").Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase);
        // The deferred script is placed after the markup, inside the returned body.
        var js = "<script src=\"" + HtmlEscape(ctx.AssetUrl("docs.js")) + "\" defer></script>";
        // The container wrapper matches the first Css rule for the content width, and the .docs
        // wrapper declares the --d-* variables that all other rules read.
        string inner = $"<style>{Css}{css}</style><section class=\"section docs-section\"><div class=\"container docs-container\"><div class=\"docs\">{
            body}</div></div></section>{js}";
        var head = new List<KeyValuePair<string, string>>();
        // noindex is added when the caller asks for it or when the "indexing" setting is off, so
        // hidden pages and a non-indexed docs area are both excluded.
        if (noIndex || !ctx.Settings.GetBool(DocsSettings.Indexing)) head.Add(new("robots", "noindex"));
        var r = PluginResult.Page(inner, title, description, head);
        // The status is changed only when it differs from 200.
        return status == 200 ? r : r.WithStatus(status);
    }

    /// <summary>
    /// Registers the four editable template parts with their defaults and help keys. The name
    /// "searchbox" must match the name that SearchBox passes to RenderPart, and the other three
    /// names are what the page, home and search views render.
    /// </summary>
    public static void RegisterParts(IPluginBuilder b)
    {
        // Builds the placeholder descriptors for one part. Each one gets the label key "docs.ph."
        // plus its name, and the third argument is true only for names ending in "_html", such as
        // toc_html but not title.
        TemplatePlaceholder[] P(string[] names) => names.Select(n => new TemplatePlaceholder(n, "docs.ph." + n, n.EndsWith("_html", StringComparison.Ordinal))).ToArray();
        b.TemplatePart(new("page", "docs.part.page", PageDefault) { Help = "docs.part.pageHelp", Placeholders = P(PagePlaceholders) });
        b.TemplatePart(new("home", "docs.part.home", HomeDefault) { Help = "docs.part.homeHelp", Placeholders = P(HomePlaceholders) });
        b.TemplatePart(new("search", "docs.part.search", SearchDefault) { Help = "docs.part.searchHelp", Placeholders = P(SearchPlaceholders) });
        b.TemplatePart(new("searchbox", "docs.part.searchbox", SearchBoxDefault) { Help = "docs.part.searchboxHelp", Placeholders = P(SearchBoxPlaceholders) });
    }
}
