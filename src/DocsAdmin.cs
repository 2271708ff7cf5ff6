/*
 * Serves the documentation admin screens: the page list, the page editor, the version manager, the
 * editor's conversion endpoint, and the dashboard tile and recent list. Every screen builds a
 * DocsStore over the plugin data and resolves its language and version through Scope, so the list,
 * the editor and the preview always work in one language plus version. A page edit flows from
 * EditAsync to SaveAsync, which validates the post and writes it, and then to EditorAsync, which
 * re-renders on error. Visual-editor requests go to ConvertAsync, which turns Markdown into editor
 * state and back and renders the preview through the same Markdown renderer the storefront uses.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Docs;

/// <summary>The admin: pages, drafts, translations and versions, with the visual
/// Markdown editor.</summary>
internal static class DocsAdmin
{
	/// <summary>
	/// Base path of the plugin's admin area. The convert endpoint and the version redirects are
	/// built from it, while other URLs in this class write the same prefix out as literals, so the
	/// two must change together.
	/// </summary>
	public const string Section = "/admin/p/docs";

	/// <summary>Styles of the visual editor: toolbar, split view with preview, the
	/// editable document and its popups, in the admin's own colors.</summary>
	private const string EditorCss = """
.docs-ed-bar{display:flex;flex-wrap:wrap;align-items:center;gap:4px;margin:0 0 8px}
.docs-ed-bar .docs-ed-sep{width:1px;align-self:stretch;margin:2px 4px;background:var(--line)}
.docs-ed-bar .btn.is-on{background:var(--hover);color:var(--accent)}
.docs-ed-bar .docs-ed-grow{flex:1}
.docs-ed-split{display:grid;grid-template-columns:minmax(0,1fr);gap:14px}
.docs-ed-split.has-preview{grid-template-columns:minmax(0,1fr) minmax(0,1fr)}
@media(max-width:1100px){.docs-ed-split.has-preview{grid-template-columns:minmax(0,1fr)}}
.docs-ed-visual{min-height:420px;max-height:75vh;overflow:auto;padding:14px 18px;border:1px solid var(--line);border-radius:10px;background:var(--surface);color:var(--text,inherit)}
.docs-ed-visual:focus-within{border-color:var(--accent)}
.docs-ed-visual .docs-content{outline:none;min-height:390px}
.docs-ed-visual .docs-content :is(p,ul,ol,h2,h3,h4,.docs-code,.docs-table,.docs-callout,blockquote,hr){margin-top:0}
.docs-ed-visual .docs-doclink{text-decoration:underline dashed}
.docs-ed-visual .docs-doclink::before{content:"\2197\FE0E";font-size:.8em;margin-right:2px;opacity:.6}
.docs-ed-visual .docs-code-lang{cursor:pointer;min-width:3em;display:inline-block}
.docs-ed-visual .docs-code-lang:empty::before{content:var(--docs-ed-code);opacity:.6}
.docs-ed-visual .docs-callout-title{cursor:pointer;user-select:none}
.docs-ed-visual li.docs-task{list-style:none}
.docs-ed-visual table td,.docs-ed-visual table th{min-width:3em}
.docs-ed-preview{height:75vh;min-height:420px;border:1px solid var(--line);border-radius:10px;background:#fff;width:100%}
.docs-ed-hidden{display:none!important}
.docs-ed-pop{position:absolute;z-index:50;display:flex;flex-direction:column;gap:2px;padding:6px;border:1px solid var(--line);border-radius:10px;background:var(--surface);box-shadow:var(--mat-shadow-2,0 10px 30px rgba(0,0,0,.18))}
.docs-ed-pop .btn{justify-content:flex-start}
.docs-ed-status{font-size:.82em;color:var(--text-muted)}
""";

	/// <summary>The storefront's stylesheet, so the editor and the preview show the
	/// document the way readers see it.</summary>
	private const string StorefrontCss = """
.container.docs-container{max-width:var(--docs-width,1360px);width:100%}
.docs{--d-line:var(--docs-line,var(--line,rgba(127,127,127,.22)));--d-accent:var(--docs-accent,var(--accent,#2563eb));--d-on-accent:var(--docs-on-accent,#fff);--d-soft:var(--docs-soft,rgba(127,127,127,.07));--d-code-bg:var(--docs-code-bg,rgba(127,127,127,.1));--d-radius:var(--docs-radius,10px);--d-top:calc(var(--mat-adminbar-h,0px) + var(--docs-sticky-top,84px));color:inherit}
.docs-layout{display:grid;grid-template-columns:minmax(0,260px) minmax(0,1fr);gap:40px;align-items:start}
.docs-layout.docs-has-toc{grid-template-columns:minmax(0,260px) minmax(0,1fr) minmax(0,220px)}
.docs-sidebar,.docs-toc{position:sticky;top:var(--d-top);max-height:calc(100vh - var(--d-top) - 16px);overflow-y:auto;overflow-x:hidden;font-size:.93em;padding:0 14px 16px 0;scrollbar-gutter:stable;scrollbar-width:thin;scrollbar-color:transparent transparent}
.docs-sidebar:hover,.docs-toc:hover,.docs-sidebar:focus-within{scrollbar-color:rgba(127,127,127,.45) transparent}
.docs-sidebar::-webkit-scrollbar,.docs-toc::-webkit-scrollbar{width:8px}.docs-sidebar::-webkit-scrollbar-thumb,.docs-toc::-webkit-scrollbar-thumb{background:transparent;border-radius:8px}
.docs-sidebar:hover::-webkit-scrollbar-thumb,.docs-toc:hover::-webkit-scrollbar-thumb{background:rgba(127,127,127,.45)}
.docs-main{min-width:0}
.docs-nav-cb{position:absolute;opacity:0;pointer-events:none}.docs-nav-btn{display:none}
.docs-nav a{text-decoration:none;color:inherit;display:block;padding:6px 12px;border-radius:6px;line-height:1.4}
.docs-nav a:hover{background:var(--d-soft)}.docs-nav .docs-current>a,.docs-nav .docs-current>details>summary>a,.docs-nav-home.docs-current{color:var(--d-accent);background:var(--d-soft);font-weight:650}
.docs-nav-home{font-weight:700;margin:0 0 8px}
.docs-nav ul{list-style:none;margin:0;padding:0}.docs-nav ul ul{margin:2px 0 4px 12px;padding-left:8px;border-left:1px solid var(--d-line)}
.docs-nav-root>li.docs-nav-section{margin:0 0 10px}.docs-nav-root>li.docs-nav-section>a,.docs-nav-root>li.docs-nav-section>details>summary>a{font-weight:650;text-transform:none}
.docs-nav summary{list-style:none;display:flex;align-items:center;cursor:pointer}.docs-nav summary::-webkit-details-marker{display:none}
.docs-nav summary>a{flex:1}.docs-nav summary::after{content:"";width:7px;height:7px;margin:0 8px 0 4px;border-right:1.5px solid currentColor;border-bottom:1.5px solid currentColor;transform:rotate(-45deg);opacity:.5;transition:transform .15s;flex:none}
.docs-nav details[open]>summary::after{transform:rotate(45deg)}
.docs-nav li.docs-draft>a,.docs-nav li.docs-draft>details>summary>a{opacity:.55;font-style:italic}
.docs-search{display:flex;gap:6px;margin:0 0 14px}.docs-search input{flex:1;min-width:0;padding:8px 12px;border:1px solid var(--d-line);border-radius:8px;font:inherit;background:transparent;color:inherit}
.docs-search button{padding:8px 14px;border-radius:var(--btn-radius,8px);border:1px solid var(--d-accent);background:var(--d-accent);color:var(--d-on-accent);font:inherit;font-weight:600;cursor:pointer}
.docs-hero .docs-search{max-width:560px;margin:18px 0 0}.docs-hero .docs-search input{padding:12px 16px;font-size:1.05em}
.docs-versions{margin:0 0 14px;border:1px solid var(--d-line);border-radius:8px}.docs-versions summary{cursor:pointer;padding:7px 12px}.docs-versions summary span{opacity:.7}
.docs-versions ul{list-style:none;margin:0;padding:4px}.docs-versions a{display:block;padding:5px 8px;border-radius:6px;text-decoration:none;color:inherit}.docs-versions .docs-current a{color:var(--d-accent);font-weight:650}
.docs-versions em{font-style:normal;font-size:.8em;opacity:.7}
.docs-crumbs ol{display:flex;flex-wrap:wrap;gap:6px;list-style:none;margin:0 0 14px;padding:0;font-size:.88em;opacity:.8}
.docs-crumbs li+li::before{content:"›";margin-right:6px;opacity:.6}.docs-crumbs a{text-decoration:none}
.docs-head h1,.docs-hero h1{margin:0 0 8px;font-family:var(--docs-font-head,var(--font-head,inherit));font-size:clamp(1.7rem,3vw,2.4rem);line-height:1.2}
.docs-lead{font-size:1.12em;opacity:.8;margin:0 0 8px}.docs-head{margin:0 0 22px;padding:0 0 16px;border-bottom:1px solid var(--d-line)}
.docs-hero{margin:0 0 30px}
.docs-notice{padding:10px 14px;border-radius:8px;margin:0 0 16px;background:var(--d-soft);border:1px solid var(--d-line)}
.docs-content{line-height:1.7;overflow-wrap:anywhere}
.docs-content h2,.docs-content h3,.docs-content h4{font-family:var(--docs-font-head,var(--font-head,inherit));line-height:1.3;scroll-margin-top:var(--d-top)}
.docs-content h2{margin:2em 0 .6em;font-size:1.5em;padding-bottom:.3em;border-bottom:1px solid var(--d-line)}.docs-content h3{margin:1.6em 0 .5em;font-size:1.2em}
.docs-content>:first-child{margin-top:0}
.docs-anchor{margin-left:8px;opacity:0;text-decoration:none;font-weight:400}.docs-content h2:hover .docs-anchor,.docs-content h3:hover .docs-anchor,.docs-content h4:hover .docs-anchor{opacity:.45}
.docs-content a{color:var(--docs-link,var(--d-accent))}
.docs-content code{font-family:var(--docs-font-code,ui-monospace,SFMono-Regular,Menlo,Consolas,monospace);font-size:.88em;background:var(--d-code-bg);padding:.12em .38em;border-radius:5px}
.docs-code{position:relative;margin:0 0 1.2em}.docs-code pre{margin:0;padding:14px 16px;border-radius:var(--d-radius);background:var(--docs-pre-bg,#0f172a);color:var(--docs-pre-fg,#e2e8f0);overflow:auto;line-height:1.55;font-size:.9em}
.docs-code pre code{background:none;padding:0;font-size:inherit;color:inherit}
.docs-code-head{display:flex;align-items:center;justify-content:space-between;gap:12px;min-height:30px;padding:4px 8px 4px 16px;border-radius:var(--d-radius) var(--d-radius) 0 0;background:var(--docs-pre-bg,#0f172a);border-bottom:1px solid rgba(255,255,255,.08)}
.docs-code-has-head pre{border-radius:0 0 var(--d-radius) var(--d-radius)}
.docs-code-lang{font-size:.72em;text-transform:uppercase;letter-spacing:.06em;color:var(--docs-pre-fg,#e2e8f0);opacity:.6}
.docs-nav li,.docs-toc li,.docs-versions li,.docs-children li{margin:0;padding:0;background:none}
.docs-copy{margin-left:auto;padding:2px 8px;font:inherit;font-size:.75em;border-radius:6px;border:1px solid rgba(255,255,255,.25);background:transparent;color:var(--docs-pre-fg,#e2e8f0);cursor:pointer}
.docs-content blockquote{margin:0 0 1.2em;padding:8px 16px;border-left:3px solid var(--d-line);opacity:.9}
.docs-callout{margin:0 0 1.2em;padding:12px 16px;border-radius:var(--d-radius);border:1px solid var(--d-line);border-left-width:4px;background:var(--d-soft)}
.docs-callout>:last-child{margin-bottom:0}.docs-callout-title{font-weight:700;margin:0 0 4px}
.docs-callout-note{border-left-color:var(--d-accent)}.docs-callout-tip{border-left-color:#16a34a;background:rgba(22,163,74,.07)}
.docs-callout-important{border-left-color:#7c3aed;background:rgba(124,58,237,.07)}.docs-callout-warning{border-left-color:#d97706;background:rgba(217,119,6,.08)}
.docs-callout-caution{border-left-color:#dc2626;background:rgba(220,38,38,.07)}
.docs-table{overflow-x:auto;margin:0 0 1.2em;overflow-wrap:normal}.docs-table table{border-collapse:collapse;width:100%;font-size:.94em}
.docs-table th,.docs-table td{border:1px solid var(--d-line);padding:7px 10px;text-align:left;vertical-align:top}.docs-table th{background:var(--d-soft)}
.docs-content img{max-width:100%;height:auto;border-radius:6px}
.docs-content li.docs-task{list-style:none;margin-left:-1.3em}.docs-broken{text-decoration:line-through dotted;opacity:.7}
.docs-children{margin:2em 0 0}.docs-children-title{font-size:1.1em;margin:0 0 .6em}
.docs-children ul{list-style:none;margin:0;padding:0;display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:10px}
.docs-children a{display:block;height:100%;box-sizing:border-box;padding:12px 14px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit}
.docs-children a:hover,.docs-card:hover{border-color:var(--d-accent)}.docs-children span{display:block;margin-top:4px;font-size:.9em;opacity:.75}
.docs-foot{display:flex;flex-wrap:wrap;gap:12px;justify-content:space-between;margin:2.4em 0 0;padding:12px 0 0;border-top:1px solid var(--d-line);font-size:.86em;opacity:.8}
.docs-pager{display:grid;grid-template-columns:1fr 1fr;gap:12px;margin:18px 0 0}.docs-pager>span:empty{display:none}
.docs-pager a{display:block;padding:12px 16px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit}.docs-pager a:hover{border-color:var(--d-accent)}
.docs-pager .docs-next{text-align:right;grid-column:2}.docs-pager span{display:block;font-size:.82em;opacity:.7}.docs-pager strong{color:var(--d-accent)}
.docs-toc-title{font-weight:700;margin:0 0 8px;font-size:.85em;text-transform:uppercase;letter-spacing:.05em;opacity:.7}
.docs-toc ul{list-style:none;margin:0;padding:0 0 0 10px;border-left:1px solid var(--d-line)}.docs-toc li.docs-l3{padding-left:12px}
.docs-toc a{display:block;padding:3px 0;text-decoration:none;color:inherit;opacity:.75}.docs-toc a:hover,.docs-toc a.docs-current{opacity:1;color:var(--d-accent)}
.docs-cards{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:16px}
.docs-card{display:flex;flex-direction:column;gap:6px;padding:20px;border:1px solid var(--d-line);border-radius:var(--d-radius);text-decoration:none;color:inherit;background:var(--docs-card-bg,transparent);transition:border-color .15s,transform .15s}
.docs-card:hover{transform:translateY(-2px)}
.docs-card-icon{width:40px;height:40px;border-radius:10px;display:grid;place-items:center;background:var(--d-soft);color:var(--d-accent);font-size:1.3em}
.docs-card-title{font-size:1.1em}.docs-card-text{opacity:.8;font-size:.94em}.docs-card-sub{margin-top:auto;padding-top:6px;font-size:.82em;opacity:.6}
.docs-section-list{line-height:1.9}
.docs-results{list-style:none;margin:0;padding:0}.docs-results li{padding:14px 0;border-top:1px solid var(--d-line)}
.docs-results a{font-weight:650;font-size:1.05em;text-decoration:none}.docs-results .docs-result-path{font-size:.82em;opacity:.65;margin:2px 0}.docs-results p{margin:4px 0 0;opacity:.85}
.docs-results mark{background:rgba(250,204,21,.35);color:inherit;border-radius:3px;padding:0 2px}
.docs-empty,.docs-count{opacity:.75}
@media(max-width:1180px){.docs-layout.docs-has-toc{grid-template-columns:minmax(0,240px) minmax(0,1fr)}.docs-toc{display:none}}
@media(max-width:860px){.docs-layout,.docs-layout.docs-has-toc{grid-template-columns:minmax(0,1fr);gap:16px}
  .docs-nav-btn{display:inline-flex;align-items:center;gap:8px;justify-self:start;padding:8px 14px;border:1px solid var(--d-line);border-radius:8px;cursor:pointer;font-weight:600}
  .docs-nav-btn::before{content:"";width:14px;height:10px;border-top:2px solid currentColor;border-bottom:2px solid currentColor;box-shadow:inset 0 4px 0 -2px currentColor}
  .docs-sidebar{position:static;max-height:none;overflow:visible;padding:0}
  .docs-nav-cb:not(:checked)~.docs-sidebar>:not(.docs-search),.docs-nav-cb:not(:checked)~.docs-sidebar:not(:has(>.docs-search)){display:none}
  .docs-nav-cb:checked~.docs-sidebar{border:1px solid var(--d-line);border-radius:var(--d-radius);padding:12px}
  .docs-pager{grid-template-columns:1fr}.docs-pager .docs-next{grid-column:1}}
""";

	/// <summary>
	/// Id 0 is the "new page" address: EditAsync treats a missing or zero id as a request to create
	/// a page. Invariant formatting keeps the digits plain, so 42 gives "/admin/p/docs/pages/42".
	/// </summary>
	public static string EditUrl(long id) =>
		"/admin/p/docs/pages/" + id.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Formats ids and counts with the invariant culture, so values written into URLs, form fields
	/// and table cells never pick up culture-specific digit grouping.
	/// </summary>
	private static string I(long n) => n.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Every user-supplied string that is spliced into a raw HTML string in this class passes
	/// through this HTML escaper first.
	/// </summary>
	private static string E(string s) => DocsMarkdown.EscapeHtml(s);

	/// <summary>
	/// Display form of a locale code in labels and messages, for example "de" becomes "DE".
	/// </summary>
	private static string Lang(string locale) => locale.ToUpperInvariant();

	/// <summary>The pages screen for one language + version (`?lang=&v=`).</summary>
	private static string ListUrl(string locale, string version) =>
		"/admin/p/docs/pages?lang=" + Uri.EscapeDataString(locale) +
		(version.Length > 0 ? "&v=" + Uri.EscapeDataString(version) : "");

	/// <summary>Which language and version the admin is looking at. On a POST a
	/// non-empty form field wins over the query string. An unknown value falls back
	/// to the default so a deleted version cannot strand the screen.</summary>
	private static (string Locale, string Version) Scope(IPluginContext ctx, IReadOnlyList<DocVersion> versions)
	{
		// A POST with an empty form field still falls back to the query string. A form that posts
		// a blank "lang" therefore keeps the ?lang= it was opened with.
		string ReadParam(string key) =>
			ctx.Request.IsPost && ctx.Request.F(key).Length > 0 ? ctx.Request.F(key) : ctx.Request.Q(key);
		// The language is trimmed and lowercased before it is checked, so " DE " matches a
		// configured "de".
		var locale = ReadParam("lang").Trim().ToLowerInvariant();
		// A language that is not configured is replaced by the default, never rejected. A stale or
		// hand-typed ?lang= therefore still renders a screen.
		if (!DocsUrls.Languages(ctx).Contains(locale)) locale = DocsUrls.Default(ctx);
		// The version is only trimmed, not case-folded, and the check below compares names
		// exactly, so "V2" does not match a version named "v2".
		var version = ReadParam("v").Trim();
		// With no versions at all, Any is false and DefaultVersion decides the value. ListUrl
		// leaves out &v= when that value is empty.
		if (!versions.Any(z => z.Name == version)) version = DocsStore.DefaultVersion(versions);
		return (locale, version);
	}

	/// <summary>
	/// Serves the page list. A POST acts on one page and always redirects. A GET, or a POST whose
	/// id does not parse or names no page, renders the tree for the current scope.
	/// </summary>
	public static async Task<PluginResult> PagesAsync(IPluginContext ctx, CancellationToken ct)
	{
		var store = new DocsStore(ctx.Data);
		var versions = await store.VersionsAsync(ct);
		var (locale, version) = Scope(ctx, versions);
		// Both conditions must hold before an action runs: the posted id parses and the page still
		// exists. A stale id, for example from a second tab after a delete, simply falls through
		// to the list.
		if (ctx.Request.IsPost && long.TryParse(ctx.Request.F("id"), out var pid) &&
		    await store.GetAsync(pid, ct) is { } target)
		{
			// An unrecognised action does nothing, and the code after the switch just redirects
			// back to the list.
			switch (ctx.Request.Action)
			{
				// The offsets -1 and +1 ask the store to move the page one place earlier or later.
				// The store decides how that position is stored.
				case "up": await store.MoveAsync(target, -1, ct); break;
				case "down": await store.MoveAsync(target, 1, ct); break;
				case "delete":
					await store.DeleteAsync(target, ct);
					// The redirect uses the deleted page's own language and version, not the scope
					// the request arrived with, so the editor returns to the list that page
					// belonged to.
					return PluginResult.Redirect(ListUrl(target.Locale, target.Version),
						ctx.T("docs.admin.deleted", target.Title));
			}
			// Redirecting after every handled POST means a browser refresh reloads the list
			// instead of repeating the move.
			return PluginResult.Redirect(ListUrl(target.Locale, target.Version));
		}
		// The tree is built for the resolved scope only. Other languages and versions are reached
		// through the tabs below.
		var tree = await store.TreeAsync(locale, version, ct);
		// The default version is passed to DocsUrls.Page along with each page's own version to
		// build the public URL shown in the list.
		var defVersion = DocsStore.DefaultVersion(versions);
		var parts = new List<UiNode>();
		// Both switchers are `UiTabs`, so language and version look identical.
		var languages = DocsUrls.Languages(ctx);
		// The language switcher is shown only when more than one language is configured. Each tab
		// keeps the current version.
		if (languages.Count > 1)
			parts.Add(Ui.Tabs(languages.Select(l => Ui.Tab(ctx.T("docs.admin.language", Lang(l)),
				ListUrl(l, version), l == locale)).ToArray()));
		// One tab per version. The default version's label gets its translated marker appended in
		// parentheses, and each tab keeps the current language.
		if (versions.Count > 0)
			parts.Add(Ui.Tabs(versions.Select(x => Ui.Tab(
				ctx.T("docs.admin.versionTab", x.Shown) + (x.IsDefault ? " (" + ctx.T("docs.ver.default") + ")" : ""),
				ListUrl(locale, x.Name), x.Name == version)).ToArray()));
		// One row per page in tree order: indented title, public URL, status and the
		// actions. Up / down only move a page among its siblings.
		var rows = tree.Flat.Select(n =>
		{
			var p = n.Page;
			// This is the public address of the page, built from its tree path, and it is shown as
			// a link in the URL column.
			var url = DocsUrls.Page(ctx, locale, version, defVersion, n.Path);
			// Indentation is 24px per level, so a page at depth 2 starts 48px in. Roots (depth 0)
			// get a folder icon and deeper pages a corner arrow. Title and summary are escaped
			// before they are inserted.
			var title = Ui.Html($"<div style=\"padding-left:{n.Depth * 24}px\">{
				(n.Depth > 0 ? "<i class=\"ti ti-corner-down-right muted\" aria-hidden=\"true\"></i> " : "")}{
				(n.Depth == 0 ? "<i class=\"ti ti-folder\" aria-hidden=\"true\"></i> " : "")}<a href=\"{
				EditUrl(p.Id)}\"><strong>{E(p.Title)}</strong></a>{
				(p.Summary.Length > 0 ? $"<div class=\"muted\">{E(p.Summary)}</div>" : "")
			}</div>");
			// A page's siblings are its parent's children, or the root list for a top-level page.
			// Its index among them decides the buttons: the first sibling gets no "up" and the
			// last gets no "down", so a single child gets neither.
			var siblings = n.Parent?.Children ?? tree.Roots.ToList();
			var index = siblings.IndexOf(n);
			// The first argument joins title, path and summary into one string for the row, next
			// to a table built with a search label. "Add child" is hidden from depth 5, because
			// SaveAsync rejects any page whose depth would reach 6. Deleting a page that has
			// children asks a stronger confirmation question.
			return Ui.RowFor(p.Title + " " + n.Path + " " + p.Summary,
				title,
				Ui.Link(url, url, true),
				p.Published
					? Ui.Badge(ctx.T("docs.admin.published"), UiTone.Primary)
					: Ui.Badge(ctx.T("docs.admin.draft"), UiTone.Muted),
				Ui.Inline(
					index > 0 ? Ui.Action(ctx.T("docs.admin.up"), "up", I(p.Id), UiButtonKind.Secondary, null, "ti-arrow-up") : null,
					index < siblings.Count - 1 ? Ui.Action(ctx.T("docs.admin.down"), "down", I(p.Id), UiButtonKind.Secondary, null, "ti-arrow-down") : null,
					n.Depth >= 5 ? null : Ui.Button(ctx.T("docs.admin.addChild"),
						$"{EditUrl(0)}?parent={I(p.Id)}&lang={locale}&v={Uri.EscapeDataString(version)}",
						UiButtonKind.Secondary, "ti-plus", true) with { IconOnly = true },
					Ui.Button(ctx.T("docs.admin.edit"), EditUrl(p.Id), UiButtonKind.Secondary, "ti-pencil", true),
					Ui.Action(ctx.T("docs.admin.delete"), "delete", I(p.Id), UiButtonKind.Danger,
						n.Children.Count > 0
							? ctx.T("docs.admin.confirmDeleteParent", p.Title)
							: ctx.T("docs.admin.confirmDelete", p.Title), "ti-trash")));
		}).ToArray();
		// The fourth column has no heading and is right-aligned for the action buttons. The button
		// below the table creates a top-level page (parent=0) in the current language and version.
		var table = Ui.Table([Ui.Column(ctx.T("docs.admin.colTitle")), Ui.Column(ctx.T("docs.admin.colUrl")), Ui.Column(ctx.T("docs.admin.colStatus")), Ui.Column("", alignRight: true)], rows,
			ctx.T("docs.admin.search"), 0, ctx.T("docs.admin.none")) with
		{
			Below = [Ui.Button(ctx.T("docs.admin.newSection"),
				$"{EditUrl(0)}?parent=0&lang={locale}&v={Uri.EscapeDataString(version)}",
				UiButtonKind.Primary, "ti-plus", false)],
		};
		parts.Add(table);
		parts.Add(Ui.Muted(ctx.T("docs.admin.treeHelp")));
		// The tabs, the table and a help line are stacked into one admin page under the translated
		// "pages" title.
		return PluginResult.Page(Ui.Stack(parts.ToArray()), ctx.T("docs.admin.pages"));
	}

	/// <summary>Create or edit one page. `?parent=` pre-selects the enclosing page when
	/// a child page is created; `?translationOf=` starts a translation.</summary>
	public static async Task<PluginResult> EditAsync(IPluginContext ctx, CancellationToken ct)
	{
		// Each request builds its own store over the plugin data. Nothing is kept between
		// requests.
		var store = new DocsStore(ctx.Data);
		var versions = await store.VersionsAsync(ct);
		// The id comes from the route. A missing or non-numeric value counts as 0, which means
		// "create".
		var id = long.TryParse(ctx.Request.R("id"), out var parsedId) ? parsedId : 0;
		// This stays null except when a translation is being created. It then holds the source
		// page, which SaveAsync and EditorAsync both use.
		DocPage? original = null;
		DocPage page;
		var form = ctx.Request;
		// A new page starts in the language and version you came from; a translation
		// starts as a copy of its source in the chosen language.
		if (id == 0)
		{
			// A new page starts in the scope the editor came from. On the POST, the hidden lang
			// and v fields written by EditorAsync keep that scope.
			var (locale, ver) = Scope(ctx, versions);
			// On GET the parent comes from the query string, on POST from the form. The parent
			// picker's value therefore survives a failed save.
			var parentId = long.TryParse(form.IsPost ? form.F("parent") : form.Q("parent"), out var q) ? q : 0;
			// A plain new page defaults to published. Translations, below, start as drafts.
			page = new DocPage { Locale = locale, Version = ver, ParentId = parentId, Published = true };
			// On POST the translation source comes back through the hidden "translationOf" field
			// that EditorAsync adds for translations.
			var translationOf = long.TryParse(form.IsPost ? form.F("translationOf") : form.Q("translationOf"), out var tId) ? tId : 0;
			// A translation starts only when the source exists and the chosen language differs
			// from it. A same-language request falls through as an ordinary new page.
			if (translationOf > 0 && await store.GetAsync(translationOf, ct) is { } source && locale != source.Locale)
			{
				original = source;
				// The translation goes under the matching translation of its source's parent.
				long parentHere = 0;
				// The parent is found only if the source's parent belongs to a translation group
				// and that group has a page in the new language and the same version. Otherwise
				// parentHere stays 0 and the translation starts at the top level.
				if (source.ParentId > 0 && await store.GetAsync(source.ParentId, ct) is { GroupKey.Length: > 0 } gp)
					parentHere = (await store.TranslationsAsync(gp.GroupKey, ct))
						.FirstOrDefault(t => t.Locale == locale && t.Version == source.Version)?.Id ?? 0;
				// Title, slug, body, format and the other content are copied from the source. The
				// id is cleared so the save inserts a new page, the group is cleared so SaveAsync
				// can attach it to the source's group, and the timestamps are reset.
				page = source with { Id = 0, Locale = locale, ParentId = parentHere,
					Published = false, GroupKey = "", CreatedAt = DateTime.MinValue, UpdatedAt = DateTime.MinValue };
			}
			// A new child page takes its parent's language and version.
			if (page.ParentId > 0 && await store.GetAsync(page.ParentId, ct) is { } par && original is null)
				page = page with { Locale = par.Locale, Version = par.Version };
		}
		else if (await store.GetAsync(id, ct) is { } found) page = found;
		else return PluginResult.Redirect("/admin/p/docs/pages");

		// This stays null unless a save fails validation. EditorAsync shows it as an alert above
		// the fields.
		string? error = null;
		// Only an existing page can be deleted from the editor. A delete posted for a page that
		// has not been saved yet is ignored and the form is shown again.
		if (form.IsPost && form.Action == "delete" && page.Id > 0)
		{
			await store.DeleteAsync(page, ct);
			return PluginResult.Redirect(ListUrl(page.Locale, page.Version),
				ctx.T("docs.admin.deleted", page.Title));
		}
		// On a successful save the user is redirected. On failure the code falls through to the
		// re-render with the error and the values the user typed.
		if (form.IsPost && form.Action == "save")
		{
			var (ok, err, read) = await SaveAsync(ctx, store, page, original, ct);
			// The redirect goes to the saved id, so a newly created page lands on its own
			// /pages/{id} address instead of the /pages/0 form.
			if (err is null) return PluginResult.Redirect(EditUrl(ok), ctx.T("docs.admin.saved"));
			error = err;
			page = read;  // keep the typed values in the re-rendered form
		}
		// Reached on GET, on a POST with any other action, and after a failed save.
		return await EditorAsync(ctx, store, versions, page, original, error, ct);
	}

	/// <summary>Validate a form post and map it onto the page. Returns the saved id on
	/// success, an error message otherwise, and the page as it was read from the post.
	/// Parent and depth are enforced here, not only in the (bypassable) UI.</summary>
	private static async Task<(long id, string? error, DocPage read)> SaveAsync(IPluginContext ctx, DocsStore store,
		DocPage page, DocPage? original, CancellationToken ct)
	{
		// Reads every field from the posted form. The incoming page supplies only the id,
		// language, version, group and current format.
		var form = ctx.Request;
		// Any value other than "html" counts as Markdown.
		var newFormat = form.F("format") == "html" ? "html" : "md";
		// An `html` page posts its body from the rich-text field, a Markdown page from
		// the textarea.
		var shownFormat = form.Form.ContainsKey("body_html") ? "html" : form.Form.ContainsKey("body") ? "md" : page.Format;
		var bodyField = shownFormat == "html" ? "body_html" : "body";
		// The body field is chosen by the format the form on screen showed, not the posted one:
		// the stored format's field, or after a failed save that switched the format, the new
		// format's field holding the body already converted. Switching the format takes effect
		// only in the conversion step below.
		var newBody = form.F(bodyField);
		// The visual editor holds the state as JSON in a hidden field that is submitted
		// with the form; a browser without the script simply posts the plain body.
		if (shownFormat != "html" && form.F("md_mode") == "visual" &&
		    DocsAdmin.ParseState(form.F("md_visual")) is { } vstate)
		{
			// The visual state replaces the textarea body only when the mode is "visual" and the
			// state parses as a JSON object. Anything else keeps the plain textarea text.
			newBody = DocsVisual.FromEditor(vstate);
		}
		// The body is converted only when the format actually changes. Saving in the same format
		// stores the text as posted.
		if (newFormat != shownFormat)
		{
			if (newFormat == "html")
			{
				// Markdown goes through the exact renderer the storefront uses, so what is
				// stored is what would have been shown.
				var view = await DocsView.CreateAsync(ctx, page.Locale, page.Version, true, ct);
				// Links to other doc pages are resolved through the view for this page's language
				// and version. Callout titles come from the "docs.alert.*" texts.
				var rendered = DocsMarkdown.Render(newBody, new DocsMarkdown.Options
				{
					ResolveDoc = view.Resolve,
					AlertTitle = k => ctx.T("docs.alert." + k),
				});
				// Rendering adds "#" permalink anchors with the docs-anchor class to headings.
				// They are removed here so they do not become part of the stored HTML body.
				newBody = System.Text.RegularExpressions.Regex.Replace(
					rendered.Html, "<a class=\"docs-anchor\"[^>]*>#</a>", "");
			}
			else
			{
				// Converting HTML back to Markdown goes through DocsVisual.ToMarkdown and is then
				// cleaned by DocsTransfer.CleanBody before it is stored.
				newBody = DocsTransfer.CleanBody(DocsVisual.ToMarkdown(newBody));
			}
		}
		// Raw HTML is sanitized on the way in, since it is rendered verbatim later.
		if (newFormat == "html") newBody = DocsUrls.Sanitize(ctx, newBody);
		// A missing or unparsable parent value means 0, the top level.
		var newParent = long.TryParse(form.F("parent"), out var parsedParent) ? parsedParent : 0;
		// Mutate a copy and only put it back at the end, so a failed save never
		// shows half-applied data in the re-rendered form.
		var read = page with
		{
			Title = form.F("title").Trim(),
			Summary = form.F("summary").Trim(),
			Icon = DocsHtml.Icon(form.F("icon")),
			Format = newFormat,
			Body = newBody,
			Published = form.Form.ContainsKey("published"),
			ParentId = newParent,
			Slug = form.F("slug").Trim(),
			Sort = long.TryParse(form.F("sort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
				? s : page.Sort,
			UpdatedBy = ctx.User.Name,
		};
		// An empty title is the only reason to reject the save at this point. The typed values go
		// back so the form does not lose them.
		if (read.Title.Length == 0)
			return (0, ctx.T("docs.admin.titleRequired"), read);
		// Longer titles are cut, not rejected. A 250-character title keeps its first 200
		// characters (UTF-16 code units).
		if (read.Title.Length > 200) read = read with { Title = read.Title[..200] };
		// The new parent must exist, must be neither the page itself nor below it, and
		// the page with its subtree must stay within the depth limit.
		if (newParent != 0)
		{
			// The tree is built for the page's own language and version, so a parent from another
			// scope is never found and is rejected.
			var parentTree = await store.TreeAsync(read.Locale, read.Version, ct);
			// Find returns null when the parent id is not in this tree, which covers deleted pages
			// and pages from other scopes.
			var parentNode = parentTree.Find(newParent);
			// A page cannot become its own parent, and it cannot move below one of its
			// descendants. The descendant check is skipped for new pages (id 0), which have no
			// children yet.
			if (parentNode is null || parentNode.Page.Id == page.Id
				|| page.Id > 0 && parentNode.Ancestors().Any(n => n.Page.Id == page.Id))
				return (0, ctx.T("docs.admin.badParent"), read);
			// A page that is not yet in the tree counts as a leaf, so its subtree adds nothing.
			var myNode = parentTree.Find(page.Id);
			int subtree = myNode is null ? 0 : Height(myNode);
			// Moving a subtree must keep its deepest page at depth 5 or less. With a parent at
			// depth 3 and a subtree two levels deep, 3+1+2 = 6 is rejected, while a subtree one
			// level deep gives 5 and passes.
			if (parentNode.Depth + 1 + subtree >= DocsStore.MaxDepth)
				return (0, ctx.T("docs.admin.tooDeep", DocsStore.MaxDepth), read);
		}
		// A new or moved page goes to the end of its parent unless a sort value was typed.
		if ((page.Id == 0 || read.ParentId != page.ParentId)
			&& !(form.Form.ContainsKey("sort") && form.F("sort").Trim().Length > 0))
			read = read with { Sort = await store.NextSortAsync(newParent, read.Locale, read.Version, ct) };
		// Blank slug = automatic from the title; `FreeSlugAsync` handles collisions.
		read = read with
		{
			Slug = await store.FreeSlugAsync(read.Slug.Length > 0 ? read.Slug : read.Title,
				newParent, read.Locale, read.Version, page.Id, ct),
		};
		// A translation is born already connected to its source's group.
		if (original is not null && page.Id == 0)
		{
			// The store returns the source's translation group key, and SaveAsync attaches the new
			// page to that group.
			var grouped = await store.EnsureGroupAsync(original, ct);
			// Each group may hold only one page per language and version. A second translation in
			// the same scope is refused with the language named in the message.
			if ((await store.TranslationsAsync(grouped, ct)).Any(t =>
					t.Locale == read.Locale && t.Version == read.Version))
				return (0, ctx.T("docs.admin.translationExists", Lang(read.Locale)), read);
			read = read with { GroupKey = grouped };
		}
		// The store's save returns the page id, and EditAsync redirects to that id.
		return (await store.SaveAsync(read, ct), null, read);
	}

	/// <summary>
	/// Height counts the levels below a node. A leaf gives 0, a node with only leaf children gives
	/// 1, and a node with a grandchild gives 2, because the recursion takes the deepest child plus
	/// one.
	/// </summary>
	private static int Height(DocNode n) =>
		n.Children.Count == 0 ? 0 : 1 + n.Children.Max(Height);

	/// <summary>The edit screen: the fields in the main column, settings, links,
	/// translations and delete in the side column.</summary>
	private static async Task<PluginResult> EditorAsync(IPluginContext ctx, DocsStore store,
		IReadOnlyList<DocVersion> versions, DocPage p, DocPage? original, string? error, CancellationToken ct)
	{
		// Whether the page has been saved decides which side panels appear and what the screen
		// title says.
		var isNew = p.Id == 0;
		// One tree for this page's scope feeds the parent picker, the public URL and the doc-link
		// picker of the visual editor.
		var tree = await store.TreeAsync(p.Locale, p.Version, ct);
		// For a new page the node is null, so there are no descendants to exclude and no public
		// URL to show.
		var node = tree.Find(p.Id);
		// The page itself and everything below it may not become its parent — the same
		// rule the save path enforces.
		var below = node is null
			? new HashSet<long>()
			: tree.Flat.Where(n => n.Ancestors().Any(a => a.Page.Id == p.Id)).Select(n => n.Page.Id).ToHashSet();
		// The "no parent" option posts "0", which SaveAsync reads as the top level.
		var parents = new List<UiOption> { Ui.Option("0", ctx.T("docs.admin.noParent")) };
		// Pages at depth 5 are not offered as parents, because a child below them would reach the
		// depth limit. The dashes repeat once per level, so a depth-2 page reads "— — Title".
		parents.AddRange(tree.Flat.Where(n => n.Page.Id != p.Id && !below.Contains(n.Page.Id)
			&& n.Depth < 5)
			.Select(n => Ui.Option(I(n.Page.Id), string.Concat(Enumerable.Repeat("— ", n.Depth)) + n.Page.Title)));
		var defVersion = DocsStore.DefaultVersion(versions);
		// The editing control follows the stored format. HTML pages get the rich-text field
		// "body_html" and Markdown pages a 26-row textarea "body", which matches the field
		// SaveAsync reads.
		UiNode bodyField = p.Format == "html"
			? Ui.RichText("body_html", ctx.T("docs.admin.body"), p.Body)
			: Ui.TextArea("body", ctx.T("docs.admin.body"), p.Body, 26) with
				{
					Placeholder = ctx.T("docs.admin.bodyPlaceholder"),
					Help = ctx.T("docs.admin.markdownHelp"),
				};
		// The first entry is the error alert, or null when there is no error.
		var main = new List<UiNode> { error is null ? null : Ui.Alert(error, UiTone.Danger) };
		main.Add(Ui.Card(
			Ui.Input("title", ctx.T("docs.admin.title"), p.Title) with { Required = true },
			Ui.Input("slug", ctx.T("docs.admin.slug"), p.Slug) with
				{
					Help = ctx.T("docs.admin.slugHelp"),
				},
			Ui.TextArea("summary", ctx.T("docs.admin.summary"), p.Summary, 2) with
				{
					Help = ctx.T("docs.admin.summaryHelp"),
				},
			bodyField));
		// The sort field is blank for a new page, so SaveAsync sees no typed value and places the
		// page last. The published checkbox is read by presence, and an unchecked box is not
		// posted at all. The cheat sheet appears only for Markdown pages.
		var sidebar = new List<UiNode>
		{
			Ui.Card(
				Ui.Checkbox("published", ctx.T("docs.admin.publishedLabel"), p.Published),
				Ui.Select("parent", ctx.T("docs.admin.parent"), I(p.ParentId), parents.ToArray()),
				Ui.Input("sort", ctx.T("docs.admin.sort"), isNew ? "" : I(p.Sort), UiInputType.Number) with
					{
						Help = ctx.T("docs.admin.sortHelp"),
					},
				Ui.Select("format", ctx.T("docs.admin.format"), p.Format,
					Ui.Option("md", ctx.T("docs.admin.formatMd")),
					Ui.Option("html", ctx.T("docs.admin.formatHtml"))) with
					{
						Help = ctx.T("docs.admin.formatHelp"),
					},
				Ui.Input("icon", ctx.T("docs.admin.icon"), p.Icon) with
					{
						Help = ctx.T("docs.admin.iconHelp"),
					},
				// Read-only values from the database, shown like in any other admin screen
				// instead of as disabled form inputs.
				Ui.KeyValue((ctx.T("docs.admin.languageLabel"), Lang(p.Locale)),
					(ctx.T("docs.admin.version"),
						versions.Count is 0 ? "–" :
							versions.FirstOrDefault(v => v.Name == p.Version)?.Shown ?? p.Version)),
				Ui.FormActions(Ui.Submit(ctx.T("docs.admin.save"), UiButtonKind.Primary, "action", "save", null, "ti-device-floppy", false))),
			p.Format == "md" ? Ui.Card(ctx.T("docs.admin.cheatTitle"), Ui.Html(Cheatsheet(ctx))) : null,
		};
		// Saved pages get the public link, the translations panel, the add-child button and
		// delete. A new translation instead gets an info alert naming its source.
		if (!isNew)
		{
			// The URL stays empty if the page is not in the tree for its scope, and the link is
			// then left out.
			var url = node is null ? "" : DocsUrls.Page(ctx, p.Locale, p.Version, defVersion, node.Path);
			sidebar.Add(Ui.Card(ctx.T("docs.admin.view"),
				url.Length > 0 ? Ui.Link(url, url, true) : null,
				p.UpdatedAt > DateTime.MinValue ? Ui.Muted(ctx.T("docs.admin.lastChange",
					DocsHtml.Date(p.UpdatedAt, ctx.Locale), p.UpdatedBy.Length > 0 ? p.UpdatedBy : "–")) : null));
			// The translations panel is shown only when more than one language is configured.
			var langs = DocsUrls.Languages(ctx);
			if (langs.Count > 1)
			{
				var translations = await store.TranslationsAsync(p.GroupKey, ct);
				var links = new List<UiNode>();
				// Each other language gets either an "open" button for its existing translation in
				// the same version or a "create" button that starts one through ?translationOf=.
				foreach (var l in langs.Where(l => l != p.Locale))
				{
					var tr = translations.FirstOrDefault(x => x.Locale == l && x.Version == p.Version);
					links.Add(tr is not null
						? Ui.Button(ctx.T("docs.admin.openTranslation", Lang(l)),
							EditUrl(tr.Id), UiButtonKind.Secondary, "ti-language", true)
						: Ui.Button(ctx.T("docs.admin.createTranslation", Lang(l)),
							$"{EditUrl(0)}?translationOf={I(p.Id)}&lang={l}&v={Uri.EscapeDataString(p.Version)}",
							UiButtonKind.Secondary, "ti-plus", true));
				}
				sidebar.Add(Ui.Card(ctx.T("docs.admin.translations"), links.ToArray()));
			}
			// The delete button here posts action=delete back to EditAsync. Its confirmation text
			// warns more strongly when the page has children.
			sidebar.Add(Ui.Card(
				Ui.Button(ctx.T("docs.admin.addChild"),
					$"{EditUrl(0)}?parent={I(p.Id)}&lang={p.Locale}&v={Uri.EscapeDataString(p.Version)}",
					UiButtonKind.Secondary, "ti-plus", true),
				Ui.Submit(ctx.T("docs.admin.delete"), UiButtonKind.Danger, "action", "delete",
					node is { Children.Count: > 0 }
						? ctx.T("docs.admin.confirmDeleteParent", p.Title)
						: ctx.T("docs.admin.confirmDelete", p.Title), "ti-trash", true)));
		}
		else if (original is not null)
			sidebar.Insert(0, Ui.Alert(ctx.T("docs.admin.translating", original.Title, Lang(original.Locale)), UiTone.Info));
		// The hidden lang and v fields are what Scope reads on the POST, so a new page keeps its
		// scope across a failed save. A translation also keeps "translationOf", so the retry still
		// knows its source.
		var hidden = new Dictionary<string, string> { ["lang"] = p.Locale, ["v"] = p.Version };
		// A translation keeps the link to its source across the POST.
		if (original is not null) hidden["translationOf"] = I(original.Id);
		// SaveAsync takes the visual state only when md_mode is "visual" and md_visual parses.
		// With these defaults the textarea body is used unless the editor changes them.
		if (p.Format is "md") { hidden["md_mode"] = "md"; hidden["md_visual"] = ""; }
		// The form id gives the editor a fixed element to find.
		var form = Ui.Form(Ui.Columns(main, sidebar)) with { Hidden = hidden, Id = "docs-page-form" };
		var head = Ui.PageHead(null, null, Ui.Button(ctx.T("docs.admin.back"),
			ListUrl(p.Locale, p.Version), UiButtonKind.Secondary, "ti-arrow-left", false));
		// The screen title is "new translation", "new section" (no parent), "new page" or "edit"
		// with the page title.
		var title = original is not null
			? ctx.T("docs.admin.newTranslation")
			: isNew
				? p.ParentId == 0 ? ctx.T("docs.admin.newSection") : ctx.T("docs.admin.newPage")
				: ctx.T("docs.admin.editTitle", p.Title);
		// The visual-editor parts are added only for Markdown pages. HTML pages use the rich-text
		// field alone.
		return PluginResult.Page(Ui.Stack(
				head, form, p.Format is "md" ? EditorParts(ctx, tree, p) : null),
			title);
	}

	// MARK: - Visual Markdown editor (admin only)

	/// Every plugin-drawn string the editor needs, rendered here so the
	/// screen carries pure data.
	private static readonly string[] EditorWords =
	[
		"visual", "markdown", "preview", "previewEmpty",
		"paragraph", "h2", "h3", "h4", "bold", "italic", "strike", "code", "link",
		"docLink", "image", "ul", "ol", "task", "quote", "callout", "codeBlock",
		"table", "hr", "rowAdd", "colAdd", "rowDel", "colDel",
		"linkUrl", "imageUrl", "imageAlt", "language", "failed", "busy",
		"undo", "redo", "clear", "uploading", "uploadFailed",
	];

	/// <summary>
	/// Returns null for blank input, invalid JSON, or JSON that is not an object, so "[]" also
	/// gives null. Callers treat null as "no usable visual state" and fall back to the plain body.
	/// </summary>
	private static JsonNode? ParseState(string json)
	{
		if (string.IsNullOrWhiteSpace(json)) return null;
		try { return JsonNode.Parse(json) as JsonObject; } catch (JsonException) { return null; }
	}

	/// <summary>The "add a doc link" dialog plus the editor's configuration, styles and
	/// script. The pick list comes from the server, so a link can only target a real
	/// page of the same language and version.</summary>
	private static UiNode EditorParts(IPluginContext ctx, DocTree tree, DocPage p)
	{
		// The editor's labels are sent as one JSON object, keyed by the short names above, each
		// translated from "docs.ed.<name>".
		var words = new JsonObject();
		foreach (var w in EditorWords) words[w] = ctx.T("docs.ed." + w);
		// Callout labels are added under "alert_" keys, using the same "docs.alert.*" texts as the
		// rendered callout titles.
		foreach (var kind in new[] { "note", "tip", "important", "warning", "caution" })
			words["alert_" + kind] = ctx.T("docs.alert." + kind);
		// A hidden element carries the convert endpoint, the page's language and version, and the
		// words JSON as data attributes, all escaped for use in attributes.
		var config = $"<div id=\"docs-ed-config\" hidden data-url=\"{
			E(Section + "/convert")}\" data-lang=\"{E(p.Locale)}\" data-v=\"{E(p.Version)}\" " +
			$"data-words=\"{E(words.ToJsonString())}\"></div>";
		// The empty first option means "nothing chosen". Each real option's value is the target
		// page's tree path within this same language and version.
		var docPick = new List<UiOption> { Ui.Option("", ctx.T("docs.ed.docPick")) };
		// Labels repeat one dash per level and append the path, for example "— Setup  ·
		// guide/setup".
		docPick.AddRange(tree.Flat.Select(n => Ui.Option(
			n.Path, string.Concat(Enumerable.Repeat("— ", n.Depth)) + n.Page.Title + "  ·  " + n.Path)));
		// The dialog's fields carry fixed ids, and the insert button has no link and does not
		// submit. It is marked with a "docs-ed-doc-go" data attribute instead.
		var docs = Ui.Dialog("docs-ed-doc", ctx.T("docs.ed.docTitle"),
			Ui.Select("docs_ed_doc", ctx.T("docs.ed.docPage"), "", docPick.ToArray()) with
			{
				Id = "docs-ed-doc-page",
			},
			Ui.Input("docs_ed_anchor", ctx.T("docs.ed.docAnchor"), "") with
			{
				Id = "docs-ed-doc-anchor", Placeholder = "ports",
				Help = ctx.T("docs.ed.docAnchorHelp"),
			},
			Ui.Input("docs_ed_text", ctx.T("docs.ed.docText"), "") with
			{ Id = "docs-ed-doc-text", Help = ctx.T("docs.ed.docTextHelp") },
			Ui.Button(ctx.T("docs.ed.insert"), "#", UiButtonKind.Primary, "ti-link", true) with
			{
				Href = null, NoSubmit = true, Data = new Dictionary<string, string>
				{ ["docs-ed-doc-go"] = "" },
			});
		// The storefront stylesheet is included so the content inside the editor looks as readers
		// will see it. The editor's own styles come after it.
		var style = "<style>" + StorefrontCss + EditorCss + "</style>";
		// The asset URL is escaped before it goes into the src attribute.
		var script = "<script src=\"" + E(ctx.AssetUrl("docs-editor.js")) + "\">" + "</script>";
		return Ui.Stack(docs, Ui.Html(style + config + script));
	}

	// MARK: - Conversion between the Markdown/HTML source, the editor state and the preview

	/// Switches the editor between Markdown and the visual state, and renders the
	/// preview, resolving `doc:` links the way the storefront does.
	public static async Task<PluginResult> ConvertAsync(IPluginContext ctx, CancellationToken ct)
	{
		// Every field is read from the posted form. The action chooses which conversion runs.
		var f = ctx.Request;
		// Only POST is accepted. Any other method gets status 405.
		if (!f.IsPost) return PluginResult.Status(405);
		var store = new DocsStore(ctx.Data);
		// The scope comes from the posted lang and v, so doc links in the preview resolve within
		// the edited page's own language and version.
		var scope = Scope(ctx, await store.VersionsAsync(ct));
		var view = await DocsView.CreateAsync(ctx, scope.Locale, scope.Version, true, ct);

		// The markdown that will be saved: what the visual editor holds when it is
		// active, otherwise exactly what was typed.
		string DocBodyForSave()
		{
			// This follows the same rule as SaveAsync: the visual state is used only when the mode
			// is "visual" and the state parses. Otherwise the typed body is returned.
			if (f.F("mode") == "visual" && ParseState(f.F("visual")) is { } state)
				return DocsVisual.FromEditor(state);
			return f.F("body");
		}

		// An unknown action ends in status 400.
		switch (f.Action)
		{
			case "visual":
				// Turns Markdown into editor state using the view's Markdown options, so doc links
				// resolve in the current scope.
				return PluginResult.Json(DocsVisual.ToJson(DocsMarkdown.ToEditor(f.F("body"), view.MarkdownOptions)), 200);
			case "markdown":
				// Turns editor state back into Markdown. State that is missing or does not parse
				// gets a 400 response with an "error" field.
				return ParseState(f.F("visual")) is { } state
					? PluginResult.Json(new JsonObject { ["markdown"] = DocsVisual.FromEditor(state) }, 200)
					: PluginResult.Json(new JsonObject { ["error"] = "bad state" }, 400);
			case "preview":
				// The preview renders exactly the Markdown a save would store.
				var md = DocBodyForSave();
				var doc = DocsMarkdown.Render(md, view.MarkdownOptions);
				var title = f.F("title").Trim();
				var summary = f.F("summary").Trim();
				// The heading block appears only if a title or summary was typed. A title without
				// a summary gives just the h1.
				var head = title.Length + summary.Length > 0
					? "<div class=\"docs-head\">" +
					  (title.Length > 0 ? "<h1>" + E(title) + "</h1>" : "") +
					  (summary.Length > 0 ? "<p class=\"docs-lead\">" + E(summary) + "</p>" : "") + "</div>"
					: "";
				// Any "</style" in the site's custom CSS is rewritten, ignoring case, so the
				// setting cannot end the style element early.
				var customCss = (ctx.Settings.Get(DocsSettings.CustomCss) ?? "")
					.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase);
				// The preview needs no UI framework; the storefront stylesheet and the app's
				// real HTML structure are enough to look like the storefront.
				var page = "<!doctype html><html lang=\"" + E(scope.Locale) + "\"><head><meta charset=\"utf-8\">" +
					"<base target=\"_blank\">" +
					"<style>body{margin:0;padding:18px 22px;font:16px/1.6 system-ui,-apple-system,'Segoe UI',Roboto,sans-serif;" +
					"color:#1f2937;background:#fff}a{color:var(--accent,#2563eb)}</style>" +
					"<style>" + StorefrontCss + customCss + "</style></head>" +
					$"<body><div class=\"docs\"><div class=\"docs-main\">{head}<div class=\"docs-content\">{doc.Html}</div></div></div>" +
					"</body></html>";
				// The Markdown is sent back only in visual mode, where it was produced from the
				// editor state. In Markdown mode it is null.
				return PluginResult.Json(new JsonObject
				{
					["html"] = page,
					// The normalized source goes back so the editor's own copy matches.
					["markdown"] = f.F("mode") == "visual" ? md : null,
				}, 200);
			default:
				return PluginResult.Status(400);
		}
	}

	// MARK: - Cheat sheet

	/// The Markdown cheat sheet shown beside a Markdown page.
	private static string Cheatsheet(IPluginContext ctx)
	{
		// Each row pairs a literal syntax sample with a translation key for its explanation.
		var rows = new[]
		{
			("## …   ### …", "docs.cheat.headings"),
			("**…**   *…*   `…`   ~~…~~", "docs.cheat.inline"),
			("[…](https://…)   […](doc:section/page)", "docs.cheat.links"),
			("![…](/uploads/….png)", "docs.cheat.images"),
			("- …   1. …   - [ ] …", "docs.cheat.lists"),
			("```bash … ```", "docs.cheat.code"),
			("| A | B |\n|---|---|\n| 1 | 2 |", "docs.cheat.tables"),
			("> [!NOTE]  [!TIP]  [!IMPORTANT]\n> [!WARNING]  [!CAUTION]", "docs.cheat.alerts"),
		};
		// The data-docs-cheat attribute marks the table in the page. Samples keep their line
		// breaks through the pre-wrap style.
		var sb = new StringBuilder("<table class=\"data\" data-docs-cheat><tbody>");
		// Both the sample and the translated text are escaped before insertion.
		foreach (var (line, key) in rows)
			sb.Append($"<tr><td><code style=\"white-space:pre-wrap\">{E(line)}</code></td><td>{E(ctx.T(key))}</td></tr>");
		return sb.Append("</tbody></table>").ToString();
	}

	public static async Task<PluginResult> VersionsAsync(IPluginContext ctx, CancellationToken ct)
	{
		// The version screen handles its POST actions first. Every handled action redirects back
		// to itself with a message.
		var store = new DocsStore(ctx.Data);
		if (ctx.Request.IsPost)
		{
			switch (ctx.Request.Action)
			{
				case "default":
					// The posted name is passed straight to the store and repeated in the
					// confirmation message.
					await store.SetDefaultAsync(ctx.Request.F("name"), ct);
					return PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.defaultSet", ctx.Request.F("name")));
				case "delete":
					// A false result means the store refused the delete. The redirect then carries
					// the "last one" message and the extra true flag.
					return await store.DeleteVersionAsync(ctx.Request.F("name"), ct)
						? PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.deleted", ctx.Request.F("name")))
						: PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.lastOne"), true);
				case "add":
					// The name is cleaned by the store first. If nothing usable remains, the add
					// is refused with the name-required message.
					var name = DocsStore.CleanVersionName(ctx.Request.F("name"));
					if (name.Length == 0)
						return PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.nameRequired"), true);
					// A null result means the version was added. Any other result leads to the
					// "already exists" message. The label is trimmed, and "makeDefault" counts
					// when the checkbox was posted.
					return await store.AddVersionAsync(name, ctx.Request.F("label").Trim(),
							ctx.Request.F("copyFrom"), ctx.Request.Form.ContainsKey("makeDefault"), ct) is null
						? PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.added", name))
						: PluginResult.Redirect(Section + "/versions", ctx.T("docs.ver.exists", name), true);
			}
		}
		// This load happens after any POST action, so the table reflects the change.
		var versions = await store.VersionsAsync(ct);
		// Each version's page count is a separate count query across all languages. The counts are
		// used in the table and in the delete confirmation.
		var counts = new Dictionary<string, long>(StringComparer.Ordinal);
		foreach (var v in versions)
			counts[v.Name] = await store.Pages.CountAsync(DataQuery.Everything.Eq("version", v.Name), ct);
		var items = new List<UiNode> { Ui.Muted(ctx.T(versions.Count is 0 ? "docs.ver.introNone" : "docs.ver.intro")) };
		// The default version gets a badge instead of a "make default" button. Delete is offered
		// only while more than one version exists.
		if (versions.Count > 0)
			items.Add(Ui.Table([Ui.Column(ctx.T("docs.ver.colName")), Ui.Column(ctx.T("docs.ver.colLabel")),
					Ui.Column(ctx.T("docs.ver.colPages"), true), Ui.Column("", alignRight: true)],
				versions.Select(v => Ui.Row(
					Ui.Inline(Ui.Text(v.Name) with { Inline = true, Strong = true }, v.IsDefault ? Ui.Badge(ctx.T("docs.ver.default"), UiTone.Primary) : null),
					v.Label,
					I(counts[v.Name]),
					Ui.Inline(
						v.IsDefault ? null : Ui.Action(ctx.T("docs.ver.makeDefault"),
							new Dictionary<string, string> { ["action"] = "default", ["name"] = v.Name },
							UiButtonKind.Secondary, null, "ti-star") with { WithLabel = true },
						Ui.Button(ctx.T("docs.admin.pages"), ListUrl(DocsUrls.Default(ctx), v.Name), UiButtonKind.Secondary, "ti-list", true),
						versions.Count > 1
							? Ui.Action(ctx.T("docs.admin.delete"), new Dictionary<string, string> { ["action"] = "delete", ["name"] = v.Name },
								UiButtonKind.Danger, ctx.T("docs.ver.confirmDelete", v.Name, counts[v.Name]), "ti-trash")
							: null))),
				null, 0, ""));
		// A new version can start as a copy of an existing one's pages.
		var copyOptions = new List<UiOption> { Ui.Option("", ctx.T("docs.ver.copyNone")) };
		// The empty option means "start empty". The select below preselects the default version.
		copyOptions.AddRange(versions.Select(v => Ui.Option(v.Name, ctx.T("docs.ver.copyFrom", v.Shown))));
		// The copy source and the "make default" checkbox appear only when a version already
		// exists.
		items.Add(Ui.Card(ctx.T("docs.ver.new"), Ui.Form(
				Ui.Input("name", ctx.T("docs.ver.name"), "") with
				{
					Required = true, Placeholder = "2.0", Help = ctx.T("docs.ver.nameHelp"),
				},
				Ui.Input("label", ctx.T("docs.ver.label"), "") with { Placeholder = ctx.T("docs.ver.labelPlaceholder") },
				versions.Count > 0
					? Ui.Select("copyFrom", ctx.T("docs.ver.copy"), DocsStore.DefaultVersion(versions), copyOptions.ToArray())
					: null,
				versions.Count > 0 ? Ui.Checkbox("makeDefault", ctx.T("docs.ver.makeDefaultNew"), false) : null,
				Ui.FormActions(Ui.Submit(ctx.T("docs.ver.add"), UiButtonKind.Primary, "action", "add", null, "ti-plus", false)))
			with { Narrow = true }));
		// The intro text, the table and the new-version form are stacked under the "versions"
		// title.
		return PluginResult.Page(Ui.Stack(items.ToArray()), ctx.T("docs.admin.versions"));
	}

	/// <summary>The dashboard tile: number of pages, with the drafts among them.</summary>
	public static async Task<UiStat> TileAsync(IPluginContext ctx, CancellationToken ct)
	{
		// The tile counts pages across every language and version together.
		var pages = ctx.Data.Table("pages");
		var total = await pages.CountAsync(null, ct);
		// A null query counts all rows, and the published=false filter counts the drafts. The
		// drafts line is shown only when there is at least one.
		var drafts = await pages.CountAsync(DataQuery.Everything.Eq("published", false), ct);
		return Ui.Stat(ctx.T("docs.tile"), I(total), drafts > 0 ? ctx.T("docs.tileDrafts", drafts) : null,
			UiTone.Neutral, "/admin/p/docs/pages");
	}

	/// <summary>The 20 most recently changed pages for the admin's recent list.</summary>
	public static async Task<IEnumerable<RecentItem>> RecentAsync(IPluginContext ctx, CancellationToken ct)
	{
		// Rows are ordered by the "updated" column with the true flag, and Page(0, 20) keeps the
		// first 20 of that order.
		var rows = await ctx.Data.Table("pages").QueryAsync(DataQuery.Everything.OrderBy("updated", true).Page(0, 20), ct);
		// Each row is mapped to a page through DocsStore.From, then to a recent item with its
		// title, published flag, last change and edit link.
		return rows.Select(DocsStore.From)
			.Select(p => new RecentItem("ti-book-2", p.Title, p.Published, p.UpdatedAt, EditUrl(p.Id)));
	}
}
