/*
 * Builds one table of interface texts in which every row carries a key with its German and its
 * English wording, and hands that table to the plugin builder as one key-to-text dictionary per
 * language code. The rows are the fixed Core entries followed by rows made at run time for the
 * labels of template placeholders. Those placeholder names come from DocsHtml's four placeholder
 * lists and get the docs.ph. prefix. All builds the combined array on first use and keeps it, so
 * Register and every later reader share the same rows. Since both dictionaries come from the same
 * rows, each key has a text in both languages.
 */
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// Has no instance state: the only changing field is the cached row array, and Core is set once
/// when the type is initialized. Keys must be unique across Core and the generated placeholder rows
/// together, because Register turns the rows into dictionaries keyed by them. Every generated key
/// starts with docs.ph., and no Core key uses that prefix, so the two groups stay apart as long as
/// new Core keys avoid it. Adding a text means adding one row that holds both languages, never a
/// row for one language alone.
/// </summary>
internal static class DocsStrings
{
    /// <summary>
    /// Cache for All: null until All is first read, then the array of Core rows followed by the
    /// placeholder rows. It is never reset, so the DocsHtml placeholder lists are read only once
    /// per process, and a name those lists would yield only after that first read gets no row. The
    /// tuple shape (Key, De, En) is the same one used by Core, Placeholders and All, which is what
    /// lets Concat join them without any conversion.
    /// </summary>
    private static (string Key, string De, string En)[]? _all;

    /// <summary>
    /// Registers the texts with the host, German first, then English. Each call builds a fresh
    /// dictionary from All, with the key as dictionary key and that language's column as value, so
    /// both dictionaries hold exactly the same key set. For example, the Core row docs.prev becomes
    /// Zurück in the de dictionary and Previous in the en one. If nothing has read All yet, this
    /// call builds and caches the rows. ToDictionary throws ArgumentException on a repeated key.
    /// The dictionary argument is built before Strings is called, so a duplicate key anywhere in
    /// the rows fails before either language is registered.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // The language code de is paired with the De column; code and column must match, since
        // swapping them would register English texts under German without any error. The
        // dictionary built here uses the default string comparer, so its keys are case-sensitive:
        // docs.admin.save and docs.Admin.save would be two separate entries.
        b.Strings("de", All.ToDictionary(r => r.Key, r => r.De));
        // Same key set as the German call above, taken from the En column for the en code. A row
        // whose English text equals its German one, such as docs.version or docs.ed.busy, is still
        // registered in both dictionaries, so each language has its own entry for every key.
        b.Strings("en", All.ToDictionary(r => r.Key, r => r.En));
    }

    /// <summary>
    /// Combined rows, with Core first and the placeholder rows after it. The ??= assignment
    /// evaluates the right side only while _all is null, so Concat, the Placeholders iterator and
    /// ToArray run once, and later reads return the same array instance. ToArray is what forces the
    /// lazy Placeholders sequence to run and freezes its result; without it every read would walk
    /// DocsHtml's lists again. The array itself is returned, not a copy, so writing into it changes
    /// what Register and all other readers see. Core is a static readonly field with an
    /// initializer, so it is already set when this first runs.
    /// </summary>
    internal static (string Key, string De, string En)[] All =>
        _all ??= Core.Concat(Placeholders()).ToArray();

    /// <summary>
    /// Die Beschriftungen der Platzhalter der Designteile (DocsHtml).
    /// Ein Platzhalter ohne Eintrag hier wird mit seinem rohen Namen beschriftet.
    /// </summary>
    private static IEnumerable<(string Key, string De, string En)> Placeholders()
    {
        // Joins the placeholder names of the four template parts into one sequence: page, home,
        // search and search box, in that order. Distinct drops repeated names using default string
        // equality. If two parts list the same name, only one row results; without this step
        // Register would meet the same docs.ph. key twice and throw. Names that differ only in
        // case, say Title and title, stay separate and get separate keys. Nothing here runs until
        // the iterator is enumerated, which happens when All is first built.
        var all = DocsHtml.PagePlaceholders
            .Concat(DocsHtml.HomePlaceholders)
            .Concat(DocsHtml.SearchPlaceholders)
            .Concat(DocsHtml.SearchBoxPlaceholders)
            .Distinct();
        // Yields one row per distinct name. The key is docs.ph. followed by the name unchanged,
        // and the two labels are looked up separately per language. For example, the name toc_html
        // gives the row (docs.ph.toc_html, Inhaltsverzeichnis der Seite, The page's table of
        // contents), and search_html gives (docs.ph.search_html, Suchfeld, Search box). A name
        // missing from both switches, such as a made-up footer_html, still yields a row
        // (docs.ph.footer_html, footer_html, footer_html), so registration still succeeds.
        foreach (var p in all)
            yield return ($"docs.ph.{p}", PlaceholderDe(p), PlaceholderEn(p));
    }

    /// <summary>
    /// German label for one placeholder name, chosen by an exact, case-sensitive match on the name;
    /// these are constant string patterns, so the order of the arms does not change the result.
    /// Every name here has an arm in PlaceholderEn with the same spelling. A name added to only one
    /// of the two switches shows its label in that language and the raw name in the other. The
    /// German quotation marks „…“ are plain characters in the literal, unlike the escaped quotes
    /// the English switch needs. Example: crumbs_html yields Brotkrumen, while Crumbs_html matches
    /// nothing and falls through.
    /// </summary>
    private static string PlaceholderDe(string p) => p switch
    {
        "title" => "Titel",
        "summary" => "Kurzbeschreibung der Seite",
        "updated" => "„Zuletzt geändert …“",
        "nav_label" => "Text des Navigationsknopfs (Handy)",
        "crumbs_html" => "Brotkrumen",
        "notice_html" => "Hinweise (Entwurf, ältere Version)",
        "sidebar_html" => "Seitennavigation (Baum)",
        "search_html" => "Suchfeld",
        "versions_html" => "Versionsauswahl",
        "content_html" => "Text der Seite",
        "children_html" => "Unterseiten als Liste",
        "toc_html" => "Inhaltsverzeichnis der Seite",
        "prevnext_html" => "Zurück / Weiter",
        "edit_html" => "„Bearbeiten“ (nur für Admins)",
        "intro" => "Einleitung",
        "sections_html" => "Die Bereiche als Karten",
        "count" => "Zahl der Treffer",
        "results_html" => "Die Treffer",
        "action" => "Adresse der Suche",
        "q" => "Der Suchbegriff",
        "placeholder" => "Platzhalter im Feld",
        "label" => "Name des Felds (für Screenreader)",
        "button" => "Text des Knopfs",
        _ => p,
    };

    /// <summary>
    /// English counterpart of PlaceholderDe, with the same names in the same order and the same
    /// exact, case-sensitive matching. Double quotes inside a label are escaped with a backslash
    /// because they sit inside the C# string literal, so updated yields the text "Last changed …"
    /// with its quote marks. The ellipsis is a single … character, not three dots, in both
    /// languages. Example: edit_html yields "Edit" (admins only) here and „Bearbeiten“ (nur für
    /// Admins) in German.
    /// </summary>
    private static string PlaceholderEn(string p) => p switch
    {
        "title" => "Title",
        "summary" => "The page's short description",
        "updated" => "\"Last changed …\"",
        "nav_label" => "Text of the navigation button (phone)",
        "crumbs_html" => "Breadcrumbs",
        "notice_html" => "Notices (draft, older version)",
        "sidebar_html" => "Navigation (tree)",
        "search_html" => "Search box",
        "versions_html" => "Version switcher",
        "content_html" => "The page's text",
        "children_html" => "Sub-pages as a list",
        "toc_html" => "The page's table of contents",
        "prevnext_html" => "Previous / next",
        "edit_html" => "\"Edit\" (admins only)",
        "intro" => "Introduction",
        "sections_html" => "The sections as cards",
        "count" => "Number of results",
        "results_html" => "The results",
        "action" => "Address of the search",
        "q" => "The search term",
        "placeholder" => "Placeholder in the box",
        "label" => "Name of the box (for screen readers)",
        "button" => "Text of the button",
        _ => p,
    };

    /// <summary>
    /// Fixed texts, one row per key, German before English. Keys are grouped by prefix according to
    /// the area the texts serve: public pages and search, alert titles, blocks and menu elements,
    /// template parts, settings, the admin page list and editor, versions, and import/export.
    /// Numbered slots like {0} and {1} appear with the same numbers in both languages. For example,
    /// docs.io.summary takes the new, changed, unchanged and failed counts as {0} to {3}.
    /// docs.search.one and docs.search.many differ only in English (result/results). The 50 MB in
    /// docs.io.tooBig is literal text, whereas docs.io.tooMany takes its limit as {0}.
    /// </summary>
    private static readonly (string Key, string De, string En)[] Core =
    [
        ("docs.defaultTitle", "Dokumentation", "Documentation"),
        ("docs.defaultIntro",
            "Anleitungen, Erklärungen und Referenz – alles an einem Ort.",
            "Guides, explanations and reference – all in one place."),
        ("docs.nav.label", "Dokumentation", "Documentation"),
        ("docs.nav.open", "Navigation", "Navigation"),
        ("docs.crumbs", "Brotkrumen", "Breadcrumbs"),
        ("docs.toc", "Auf dieser Seite", "On this page"),
        ("docs.pager", "Weitere Seiten", "More pages"),
        ("docs.prev", "Zurück", "Previous"),
        ("docs.next", "Weiter", "Next"),
        ("docs.inSection", "In diesem Abschnitt", "In this section"),
        ("docs.empty", "Hier entsteht gerade die Dokumentation.", "The documentation is being written."),
        ("docs.updated", "Zuletzt geändert am {0}", "Last updated {0}"),
        ("docs.editPage", "Seite bearbeiten", "Edit page"),
        ("docs.draftNotice", "Entwurf – nur für Administratoren sichtbar.", "Draft – visible to administrators only."),
        ("docs.oldVersion", "Sie lesen die Dokumentation für Version {0}.", "You are reading the documentation for version {0}."),
        ("docs.toCurrent", "Zur aktuellen Version {0}", "Go to the current version {0}"),
        ("docs.version", "Version", "Version"),
        ("docs.versionCurrent", "aktuell", "current"),
        ("docs.notFound", "Seite nicht gefunden", "Page not found"),
        ("docs.notFoundText",
            "Diese Seite gibt es (noch) nicht. Vielleicht hilft die Suche oder die Navigation.",
            "This page does not exist (yet). The search or the navigation may help."),
        ("docs.copy", "Kopieren", "Copy"),
        ("docs.search", "Suche", "Search"),
        ("docs.search.placeholder", "Dokumentation durchsuchen …", "Search the documentation …"),
        ("docs.search.button", "Suchen", "Search"),
        ("docs.search.short", "Bitte mindestens zwei Zeichen eingeben.", "Please type at least two characters."),
        ("docs.search.none", "Keine Treffer für „{0}“.", "No results for \"{0}\"."),
        ("docs.search.one", "{0} Treffer für „{1}“.", "{0} result for \"{1}\"."),
        ("docs.search.many", "{0} Treffer für „{1}“.", "{0} results for \"{1}\"."),
        ("docs.search.kind", "Dokumentation", "Documentation"),
        ("docs.alert.note", "Hinweis", "Note"),
        ("docs.alert.tip", "Tipp", "Tip"),
        ("docs.alert.important", "Wichtig", "Important"),
        ("docs.alert.warning", "Achtung", "Warning"),
        ("docs.alert.caution", "Vorsicht", "Caution"),
        ("docs.copied", "Kopiert", "Copied"),
        ("docs.block.sections", "Docs: Bereiche", "Docs: sections"),
        ("docs.block.sectionsDesc",
            "Die Bereiche der Dokumentation als Karten oder Liste",
            "The documentation's sections as cards or a list"),
        ("docs.block.search", "Docs: Suche", "Docs: search"),
        ("docs.block.searchDesc",
            "Ein Suchfeld, das in der Dokumentation sucht",
            "A search box that searches the documentation"),
        ("docs.block.heading", "Überschrift", "Heading"),
        ("docs.block.layout", "Darstellung", "Layout"),
        ("docs.block.limit", "Höchstens", "At most"),
        ("docs.block.limitHelp", "Anzahl der Bereiche; leer = alle", "Number of sections; empty = all"),
        ("docs.el.search", "Docs-Suche", "Docs search"),
        ("docs.el.searchHelp",
            "Suchfeld der Dokumentation im Menü",
            "The documentation's search box in the menu"),
        ("docs.el.docs", "Dokumentation (mit Bereichen)", "Documentation (with sections)"),
        ("docs.el.docsHelp",
            "Link zur Dokumentation, die Bereiche als Aufklappmenü",
            "Link to the documentation, its sections as a dropdown"),
        ("docs.lt.group", "Dokumentation", "Documentation"),
        ("docs.part.page", "Docs: Seite", "Docs: page"),
        ("docs.part.pageHelp",
            "Eine Seite der Dokumentation mit Navigation, Inhaltsverzeichnis und Zurück/Weiter",
            "A page of the documentation with navigation, table of contents and previous/next"),
        ("docs.part.home", "Docs: Startseite", "Docs: start page"),
        ("docs.part.homeHelp",
            "Die Startseite der Dokumentation (/docs) mit den Bereichen",
            "The documentation's start page (/docs) with its sections"),
        ("docs.part.search", "Docs: Suche", "Docs: search"),
        ("docs.part.searchHelp",
            "Die Trefferseite der Suche (auch „Seite nicht gefunden“)",
            "The search results page (also \"page not found\")"),
        ("docs.part.searchbox", "Docs: Suchfeld", "Docs: search box"),
        ("docs.part.searchboxHelp",
            "Das Suchfeld (Seitenleiste, Startseite, Block, Menü)",
            "The search box (sidebar, start page, block, menu)"),
        ("docs.set.groupLook", "Darstellung", "Appearance"),
        ("docs.set.title", "Titel der Dokumentation", "Title of the documentation"),
        ("docs.set.titleHelp",
            "Leer = „Dokumentation“ bzw. „Documentation“ in der Sprache der Seite. Ein eingetragener Titel gilt für alle Sprachen.",
            "Empty = \"Dokumentation\" or \"Documentation\" in the page's language. A title typed here applies to every language."),
        ("docs.set.intro", "Einleitung auf der Startseite", "Introduction on the start page"),
        ("docs.set.introHelp",
            "Leer = ein Standardsatz in der Sprache der Seite. Ein eingetragener Text gilt für alle Sprachen.",
            "Empty = a default sentence in the page's language. A text typed here applies to every language."),
        ("docs.set.homeLayout", "Bereiche auf der Startseite", "Sections on the start page"),
        ("docs.set.homeCards", "Karten", "Cards"),
        ("docs.set.homeList", "Liste", "List"),
        ("docs.set.toc", "Inhaltsverzeichnis je Seite", "Table of contents per page"),
        ("docs.set.tocHelp",
            "Aus den Überschriften (## und ###), ab zwei Überschriften",
            "From the headings (## and ###), from two headings on"),
        ("docs.set.prevNext", "Zurück/Weiter unter jeder Seite", "Previous/next below every page"),
        ("docs.set.lastUpdated", "„Zuletzt geändert“ anzeigen", "Show \"last updated\""),
        ("docs.set.indexing", "Für Suchmaschinen freigeben", "Open to search engines"),
        ("docs.set.indexingHelp", "Seiten in der Sitemap; aus = noindex", "Pages in the sitemap; off = noindex"),
        ("docs.set.css", "Eigenes CSS", "Custom CSS"),
        ("docs.set.cssHelp",
            "Wird nach dem CSS der Dokumentation geladen (z. B. --docs-accent, --docs-width, --docs-pre-bg)",
            "Loaded after the documentation's CSS (e.g. --docs-accent, --docs-width, --docs-pre-bg)"),
        ("docs.nav", "Dokumentation", "Documentation"),
        ("docs.tile", "Doku-Seiten", "Doc pages"),
        ("docs.tileDrafts", "Entwürfe: {0}", "Drafts: {0}"),
        ("docs.admin.pages", "Seiten", "Pages"),
        ("docs.admin.versions", "Versionen", "Versions"),
        ("docs.admin.settings", "Einstellungen", "Settings"),
        ("docs.admin.language", "Sprache {0}", "Language {0}"),
        ("docs.admin.languageLabel", "Sprache", "Language"),
        ("docs.admin.versionTab", "Version {0}", "Version {0}"),
        ("docs.admin.version", "Version", "Version"),
        ("docs.admin.colTitle", "Titel", "Title"),
        ("docs.admin.colUrl", "Adresse", "Address"),
        ("docs.admin.colStatus", "Status", "Status"),
        ("docs.admin.published", "Veröffentlicht", "Published"),
        ("docs.admin.draft", "Entwurf", "Draft"),
        ("docs.admin.search", "Seiten durchsuchen …", "Search pages …"),
        ("docs.admin.none", "Noch keine Seiten. Lege den ersten Bereich an.", "No pages yet. Create the first section."),
        ("docs.admin.newSection", "Neuer Bereich", "New section"),
        ("docs.admin.newPage", "Neue Seite", "New page"),
        ("docs.admin.newTranslation", "Neue Übersetzung", "New translation"),
        ("docs.admin.editTitle", "Seite: {0}", "Page: {0}"),
        ("docs.admin.treeHelp",
            "Bereiche sind die Seiten der obersten Ebene. Mit den Pfeilen änderst du die Reihenfolge, mit „+“ legst du eine Unterseite an.",
            "Sections are the pages at the top level. The arrows change the order, \"+\" adds a sub-page."),
        ("docs.admin.up", "Nach oben", "Move up"),
        ("docs.admin.down", "Nach unten", "Move down"),
        ("docs.admin.addChild", "Unterseite anlegen", "Add sub-page"),
        ("docs.admin.edit", "Bearbeiten", "Edit"),
        ("docs.admin.delete", "Löschen", "Delete"),
        ("docs.admin.deleted", "„{0}“ wurde gelöscht.", "\"{0}\" was deleted."),
        ("docs.admin.confirmDelete", "„{0}“ löschen?", "Delete \"{0}\"?"),
        ("docs.admin.confirmDeleteParent", "„{0}“ löschen? Die Unterseiten rücken eine Ebene nach oben.", "Delete \"{0}\"? Its sub-pages move up one level."),
        ("docs.admin.back", "Zur Übersicht", "Back to the list"),
        ("docs.admin.title", "Titel", "Title"),
        ("docs.admin.slug", "Adresse (Slug)", "Address (slug)"),
        ("docs.admin.slugHelp",
            "Leer = aus dem Titel. Nur Kleinbuchstaben, Ziffern und Bindestriche.",
            "Empty = from the title. Lower case letters, digits and dashes only."),
        ("docs.admin.summary", "Kurzbeschreibung", "Short description"),
        ("docs.admin.summaryHelp",
            "Erscheint unter dem Titel, auf den Karten und in Suchmaschinen.",
            "Shown below the title, on the cards and in search engines."),
        ("docs.admin.body", "Text", "Text"),
        ("docs.admin.bodyPlaceholder", "## Einleitung\n\nText in Markdown …", "## Introduction\n\nText in Markdown …"),
        ("docs.admin.markdownHelp",
            "Markdown: ## Überschrift, **fett**, `Code`, ```Codeblock```, Tabellen, > [!NOTE] Hinweis, [Link](doc:bereich/seite) zu einer anderen Seite.",
            "Markdown: ## heading, **bold**, `code`, ```code block```, tables, > [!NOTE] note, [link](doc:section/page) to another page."),
        ("docs.admin.cheatTitle", "Markdown in Kürze", "Markdown at a glance"),
        ("docs.cheat.headings", "Überschriften (## erscheinen im Inhaltsverzeichnis)", "Headings (## appear in the table of contents)"),
        ("docs.cheat.inline", "fett, kursiv, Code, durchgestrichen", "bold, italic, code, strikethrough"),
        ("docs.cheat.links", "Link nach außen / zu einer Seite der Doku (Pfad)", "Link outside / to a page of the docs (path)"),
        ("docs.cheat.images", "Bild aus der Mediathek", "Picture from the media library"),
        ("docs.cheat.lists", "Liste, nummerierte Liste, Aufgabe", "List, numbered list, task"),
        ("docs.cheat.code", "Codeblock mit Sprache und Kopierknopf", "Code block with language and copy button"),
        ("docs.cheat.tables", "Tabelle", "Table"),
        ("docs.cheat.alerts", "Hinweiskasten (Hinweis, Tipp, Achtung …)", "Alert box (note, tip, warning …)"),
        ("docs.admin.publishedLabel", "Veröffentlicht", "Published"),
        ("docs.admin.parent", "Liegt unter", "Sits below"),
        ("docs.admin.noParent", "— oberste Ebene (Bereich) —", "— top level (section) —"),
        ("docs.admin.sort", "Reihenfolge", "Order"),
        ("docs.admin.sortHelp",
            "Kleinere Zahl = weiter oben; leer = ans Ende (bei einer neuen oder verschobenen Seite)",
            "Smaller number = further up; empty = at the end (for a new or moved page)"),
        ("docs.admin.format", "Format", "Format"),
        ("docs.admin.formatMd", "Markdown", "Markdown"),
        ("docs.admin.formatHtml", "Formatierter Text (Editor)", "Formatted text (editor)"),
        ("docs.admin.formatHelp",
            "Beim Speichern wird der Text umgewandelt: Markdown wird formatierter Text und umgekehrt.",
            "On saving, the text is converted: Markdown becomes formatted text and back."),
        ("docs.admin.icon", "Symbol", "Icon"),
        ("docs.admin.iconHelp",
            "Name eines Tabler-Icons für die Karte des Bereichs, z. B. rocket",
            "Name of a Tabler icon for the section's card, e.g. rocket"),
        ("docs.admin.save", "Speichern", "Save"),
        ("docs.admin.saved", "Gespeichert.", "Saved."),
        ("docs.admin.titleRequired", "Bitte einen Titel eingeben.", "Please enter a title."),
        ("docs.admin.badParent", "Diese Seite kann dort nicht liegen.", "The page cannot sit there."),
        ("docs.admin.tooDeep", "Höchstens {0} Ebenen.", "At most {0} levels."),
        ("docs.admin.view", "Ansehen", "View"),
        ("docs.admin.lastChange", "Zuletzt geändert am {0} von {1}", "Last changed on {0} by {1}"),
        ("docs.admin.translations", "Übersetzungen", "Translations"),
        ("docs.admin.openTranslation", "Übersetzung {0} öffnen", "Open translation {0}"),
        ("docs.admin.createTranslation", "Übersetzung anlegen ({0})", "Create translation ({0})"),
        ("docs.admin.translating",
            "Übersetzung von „{0}“ ({1}) – der Text ist zum Übersetzen vorausgefüllt und wird als Entwurf gespeichert.",
            "Translation of \"{0}\" ({1}) – the text is filled in to translate and saved as a draft."),
        ("docs.admin.translationExists", "Es gibt schon eine Übersetzung in {0}.", "There is a translation in {0} already."),
        ("docs.ver.introNone",
            "Die Dokumentation hat noch keine Versionen. Die erste Version übernimmt alle bisherigen Seiten; jede weitere beginnt leer oder als Kopie einer anderen.",
            "The documentation has no versions yet. The first version takes over all pages so far; every further one starts empty or as a copy of another."),
        ("docs.ver.intro",
            "Die Standardversion liegt unter /docs, jede andere unter /docs/v/{Name}. Ältere Versionen tragen einen Hinweis und kein Suchmaschinen-Indexing.",
            "The default version lives at /docs, every other at /docs/v/{name}. Older versions carry a notice and are not indexed by search engines."),
        ("docs.ver.colName", "Name", "Name"),
        ("docs.ver.colLabel", "Bezeichnung", "Label"),
        ("docs.ver.colPages", "Seiten", "Pages"),
        ("docs.ver.default", "Standard", "Default"),
        ("docs.ver.makeDefault", "Zum Standard machen", "Make default"),
        ("docs.ver.confirmDelete", "Version {0} löschen? Ihre Seiten ({1}) werden mit gelöscht.", "Delete version {0}? Its pages ({1}) are deleted with it."),
        ("docs.ver.new", "Neue Version", "New version"),
        ("docs.ver.name", "Name", "Name"),
        ("docs.ver.nameHelp",
            "Steht in der Adresse: Buchstaben, Ziffern, Punkt, Bindestrich (z. B. 2.0)",
            "Part of the address: letters, digits, dot, dash (e.g. 2.0)"),
        ("docs.ver.label", "Bezeichnung", "Label"),
        ("docs.ver.labelPlaceholder", "z. B. 2.0 (Beta)", "e.g. 2.0 (beta)"),
        ("docs.ver.copy", "Inhalt", "Content"),
        ("docs.ver.copyNone", "Leer beginnen", "Start empty"),
        ("docs.ver.copyFrom", "Kopie von {0}", "Copy of {0}"),
        ("docs.ver.makeDefaultNew", "Gleich zur Standardversion machen", "Make it the default version right away"),
        ("docs.ver.add", "Version anlegen", "Add version"),
        ("docs.ver.added", "Version {0} angelegt.", "Version {0} added."),
        ("docs.ver.exists", "Version {0} gibt es schon.", "Version {0} exists already."),
        ("docs.ver.nameRequired", "Bitte einen Namen eingeben.", "Please enter a name."),
        ("docs.ver.defaultSet", "{0} ist jetzt die Standardversion.", "{0} is the default version now."),
        ("docs.ver.deleted", "Version {0} gelöscht.", "Version {0} deleted."),
        ("docs.ver.lastOne", "Die letzte Version kann nicht gelöscht werden.", "The last version cannot be deleted."),
        ("docs.ed.visual", "Visuell", "Visual"),
        ("docs.ed.markdown", "Markdown", "Markdown"),
        ("docs.ed.preview", "Vorschau", "Preview"),
        ("docs.ed.previewEmpty", "Noch nichts zu zeigen.", "Nothing to show yet."),
        ("docs.ed.paragraph", "Absatz", "Paragraph"),
        ("docs.ed.h2", "Überschrift 2 (im Inhaltsverzeichnis)", "Heading 2 (in the table of contents)"),
        ("docs.ed.h3", "Überschrift 3 (im Inhaltsverzeichnis)", "Heading 3 (in the table of contents)"),
        ("docs.ed.h4", "Überschrift 4", "Heading 4"),
        ("docs.ed.bold", "Fett", "Bold"),
        ("docs.ed.italic", "Kursiv", "Italic"),
        ("docs.ed.strike", "Durchgestrichen", "Strikethrough"),
        ("docs.ed.code", "Code", "Code"),
        ("docs.ed.link", "Link (Strg+K)", "Link (Ctrl+K)"),
        ("docs.ed.docLink", "Link zu einer Seite der Doku", "Link to a page of the docs"),
        ("docs.ed.image", "Bild aus der Mediathek", "Picture from the media library"),
        ("docs.ed.ul", "Liste", "List"),
        ("docs.ed.ol", "Nummerierte Liste", "Numbered list"),
        ("docs.ed.task", "Aufgabe (Kästchen)", "Task (checkbox)"),
        ("docs.ed.quote", "Zitat", "Quote"),
        ("docs.ed.callout", "Hinweiskasten", "Alert box"),
        ("docs.ed.codeBlock", "Codeblock", "Code block"),
        ("docs.ed.table", "Tabelle", "Table"),
        ("docs.ed.hr", "Trennlinie", "Divider"),
        ("docs.ed.rowAdd", "Zeile darunter einfügen", "Insert row below"),
        ("docs.ed.colAdd", "Spalte rechts einfügen", "Insert column to the right"),
        ("docs.ed.rowDel", "Zeile löschen", "Delete row"),
        ("docs.ed.colDel", "Spalte löschen", "Delete column"),
        ("docs.ed.linkUrl", "Adresse des Links (leer = Link entfernen)", "Address of the link (empty = remove the link)"),
        ("docs.ed.imageUrl", "Adresse des Bildes", "Address of the picture"),
        ("docs.ed.imageAlt", "Beschreibung des Bildes (Alternativtext)", "Description of the picture (alt text)"),
        ("docs.ed.language", "Sprache des Codes (z. B. bash, json, yaml)", "Language of the code (e.g. bash, json, yaml)"),
        ("docs.ed.failed", "Das hat nicht geklappt – bitte noch einmal versuchen.", "That did not work – please try again."),
        ("docs.ed.busy", "…", "…"),
        ("docs.ed.undo", "Rückgängig", "Undo"),
        ("docs.ed.redo", "Wiederholen", "Redo"),
        ("docs.ed.clear", "Kasten entfernen", "Remove the box"),
        ("docs.ed.docTitle", "Link zu einer Seite der Doku", "Link to a page of the docs"),
        ("docs.ed.docPick", "Seite wählen …", "Choose a page …"),
        ("docs.ed.docPage", "Seite", "Page"),
        ("docs.ed.docAnchor", "Anker (optional)", "Anchor (optional)"),
        ("docs.ed.docAnchorHelp",
            "Der Anker einer Überschrift der Seite, z. B. „ports“ für #ports.",
            "The anchor of a heading on that page, e.g. \"ports\" for #ports."),
        ("docs.ed.docText", "Text des Links", "Text of the link"),
        ("docs.ed.docTextHelp", "Leer = der Titel der Seite.", "Empty = the page's title."),
        ("docs.ed.insert", "Einfügen", "Insert"),
        ("docs.ed.uploading", "Bild wird hochgeladen …", "Uploading the picture …"),
        ("docs.ed.uploadFailed", "Das Bild konnte nicht hochgeladen werden.", "The picture could not be uploaded."),
        ("docs.io.fImages", "neue Bilder: {0}", "new pictures: {0}"),
        ("docs.io.imageMissing", "Bild fehlt: {0}", "Picture missing: {0}"),
        ("docs.io.imagesNew",
            "Neue Bilder aus dem ZIP für die Mediathek: {0} (gleiche Dateien, die schon da sind, werden wiederverwendet).",
            "New pictures from the ZIP for the media library: {0} (identical files that are already there are reused)."),
        ("docs.io.imagesDone", "Neue Bilder in der Mediathek: {0}.", "New pictures in the media library: {0}."),
        ("docs.io.imagesUnsupported",
            "Diese NorreRo-Version kann keine Bilder importieren ({0} Bilder im ZIP) – die Seiten kommen ohne sie. Ab NorreRo mit Plugin-API 2.3 geht es.",
            "This NorreRo version cannot import pictures ({0} pictures in the ZIP) – the pages come without them. NorreRo with plugin API 2.3 can."),
        ("docs.admin.transfer", "Import / Export", "Import / export"),
        ("docs.io.exportTitle", "Exportieren", "Export"),
        ("docs.io.exportHelp",
            "Alle Seiten ({0}) aller Sprachen und Versionen als ZIP: je Seite eine Markdown-Datei mit Titel, Kurzbeschreibung, Symbol, Reihenfolge, Übersetzung und Entwurfsstatus vorne im Front Matter; die Bilder, die die Seiten zeigen, liegen im Ordner media/.",
            "Every page ({0}) of every language and version as a ZIP: one Markdown file per page, with title, summary, icon, order, translation and draft state in its front matter; the pictures the pages show are in the folder media/."),
        ("docs.io.exportButton", "ZIP herunterladen", "Download ZIP"),
        ("docs.io.importTitle", "Importieren", "Import"),
        ("docs.io.importHelp",
            "Ein ZIP im Aufbau des Exports: <Sprache>/<Pfad>.md, ältere Versionen unter <Sprache>/v/<Version>/<Pfad>.md. Bilder in einem Ordner media/ kommen in die Mediathek, die Seiten zeigen dann auf sie. Das Front Matter ist freiwillig – fehlt es, bleibt der Titel der vorhandenen Seite oder er wird aus dem Dateinamen gebildet. Zuerst wird nur angezeigt, was sich ändern würde; geschrieben wird erst nach Bestätigung.",
            "A ZIP laid out like the export: <language>/<path>.md, older versions under <language>/v/<version>/<path>.md. Pictures in a folder media/ go into the media library and the pages then point at them. The front matter is optional – without it the existing page keeps its title, or the title is made from the file name. First you only see what would change; nothing is written until you confirm."),
        ("docs.io.file", "ZIP-Datei", "ZIP file"),
        ("docs.io.check", "Prüfen (noch nichts schreiben)", "Check (write nothing yet)"),
        ("docs.io.planTitle", "Import prüfen", "Check the import"),
        ("docs.io.summary", "{0} neu · {1} geändert · {2} unverändert · {3} fehlerhaft (übersprungen).", "{0} new · {1} changed · {2} unchanged · {3} with errors (skipped)."),
        ("docs.io.apply", "Import ausführen ({0})", "Run the import ({0})"),
        ("docs.io.confirm", "Seiten anlegen bzw. überschreiben: {0}. Jetzt ausführen?", "Pages to create or overwrite: {0}. Run it now?"),
        ("docs.io.cancel", "Abbrechen", "Cancel"),
        ("docs.io.done", "Import fertig: {0} geschrieben, {1} unverändert, {2} Fehler.", "Import done: {0} written, {1} unchanged, {2} errors."),
        ("docs.io.noFile", "Bitte eine ZIP-Datei wählen.", "Please choose a ZIP file."),
        ("docs.io.notZip", "Das ist keine lesbare ZIP-Datei.", "That is not a readable ZIP file."),
        ("docs.io.tooBig", "Die Datei ist zu groß (höchstens 50 MB entpackt).", "The file is too big (50 MB unpacked at most)."),
        ("docs.io.tooMany", "Zu viele Dateien (höchstens {0}); der Rest wurde nicht gelesen.", "Too many files ({0} at most); the rest was not read."),
        ("docs.io.skipped", "Nicht in einem Sprachordner, übersprungen ({0}): {1}", "Not inside a language folder, skipped ({0}): {1}"),
        ("docs.io.expired", "Der geprüfte Import ist nicht mehr da oder wurde ersetzt – bitte die Datei noch einmal prüfen.", "The checked import is gone or was replaced – please check the file again."),
        ("docs.io.empty", "Keine Seiten in der Datei.", "No pages in the file."),
        ("docs.io.colStatus", "Status", "Status"),
        ("docs.io.colLang", "Sprache", "Language"),
        ("docs.io.colPath", "Pfad", "Path"),
        ("docs.io.colWhat", "Was", "What"),
        ("docs.io.sNew", "neu", "new"),
        ("docs.io.sChanged", "geändert", "changed"),
        ("docs.io.sUnchanged", "unverändert", "unchanged"),
        ("docs.io.sError", "Fehler", "error"),
        ("docs.io.fTitle", "Titel", "title"),
        ("docs.io.fSummary", "Kurzbeschreibung", "summary"),
        ("docs.io.fIcon", "Symbol", "icon"),
        ("docs.io.fSort", "Reihenfolge", "order"),
        ("docs.io.fDraft", "wird Entwurf", "becomes a draft"),
        ("docs.io.fPublished", "wird veröffentlicht", "gets published"),
        ("docs.io.fFormat", "Format", "format"),
        ("docs.io.fBody", "Text", "text"),
        ("docs.io.fTranslation", "Übersetzung verknüpft", "translation linked"),
        ("docs.io.errTwice", "Die Seite steht zweimal in der Datei.", "The page is in the file twice."),
        ("docs.io.errLocale", "Die Website veröffentlicht nicht in „{0}“.", "The site does not publish in \"{0}\"."),
        ("docs.io.errVersion", "Es gibt keine Version „{0}“.", "There is no version \"{0}\"."),
        ("docs.io.errPath", "Kein gültiger Pfad.", "Not a valid path."),
        ("docs.io.errDepth", "Höchstens {0} Ebenen tief.", "At most {0} levels deep."),
        ("docs.io.errReserved", "„{0}“ ist eine Adresse der Doku selbst und kann kein Bereich sein.", "\"{0}\" is an address of the docs themselves and cannot be a section."),
        ("docs.io.errParent", "Die Elternseite „{0}“ fehlt (weder vorhanden noch in der Datei).", "The parent \"{0}\" is missing (neither here nor in the file)."),
        ("docs.io.errTranslation", "Das Original „{0}“ ({1}) fehlt.", "The original \"{0}\" ({1}) is missing."),
    ];
}
