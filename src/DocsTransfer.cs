/*
 * Exports every documentation page of every language and version into an in-memory zip of Markdown
 * files, each with a hand-written flat front matter, plus the upload images the pages reference,
 * and imports such an archive back. Import spans two requests. The check action stores the upload
 * under one fixed name in the plugin files and renders a plan built by Read and then PlanAsync.
 * The apply action reloads that stored archive, verifies it against the SHA-256 hash carried in
 * the form, rebuilds the plan and passes it to ApplyAsync. Split and Write parse and render the
 * same front matter, and EntryName produces the paths that Read parses back.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// Import and export of documentation as a zip of Markdown files.
///
/// The import is a two-pass multipart form: "check" stashes the uploaded archive in the
/// plugin's files and shows the plan, "apply" replays that archive. No second upload.
///
/// Archive layout: {locale}/{path from the tree URL}.md, with an optional /v/{version}/
/// after the locale for versioned docs, and media/{file} for the images beside. The front
/// matter mirrors every column: title, summary, icon, sort, translationOf, draft, published
/// and format. Image references /uploads/{name} that already exist are rewritten to the
/// site's current URL; new images are added from the archive before the pages are written.
/// </summary>
internal static class DocsTransfer
{
    /// <summary>
    /// The single name under which the uploaded archive waits between check and apply, so only one
    /// pending import exists at a time and a new check replaces the previous one.
    /// </summary>
    private const string Stash = "import.zip";
    /// <summary>
    /// Read applies this limit separately to pages and to media entries; reaching it on either
    /// stops reading and reports "tooMany".
    /// </summary>
    public const int MaxFiles = 5000;
    /// <summary>
    /// 50 MiB, or 52,428,800 bytes. PageAsync compares it with the uploaded file size, and ReadAll
    /// compares it with the running total of decompressed bytes over all entries read.
    /// </summary>
    public const long MaxBytes = 50L << 20;

    // Example block of the import form.
    private const string Example = """
        de/erste-schritte.md
        de/erste-schritte/installation.md
        en/getting-started.md
        en/getting-started/installation.md
        de/v/1.0/erste-schritte.md
        media/dashboard.png      (![Dashboard](/uploads/dashboard.png))

        en/getting-started/installation.md:
        ---
        title: "Installation"
        summary: "…"
        icon: "download"
        sort: 20
        translationOf: "erste-schritte/installation"
        draft: false
        ---
        ## …
        """;

    /// <summary>
    /// Used to HTML-escape the Example block before it is placed raw inside a pre element on the
    /// import form.
    /// </summary>
    private static string E(string s) => DocsMarkdown.EscapeHtml(s);
    private static string Url => "/admin/p/docs/transfer";

    // --------------------------------------------------------------------- markdown

    /// <summary>
    /// Splits a file into its front matter and body. Only flat "key: value" front matter.
    /// A file without a front matter is all body, so the archive of a plain export imports
    /// back unchanged.
    /// </summary>
    public static (FrontMatter Meta, string Body) Split(string text)
    {
        // Stays empty on every path that finds no complete front matter, so callers can always
        // read its properties.
        var meta = new FrontMatter();
        // A leading byte order mark would stop the opening fence from matching, so it is dropped
        // first.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        if (!text.StartsWith("---\n", StringComparison.Ordinal)
            && !text.StartsWith("---\r\n", StringComparison.Ordinal))
            return (meta, text);

        // The opening fence may end in LF or CRLF; reading starts right after the first newline
        // either way.
        var start = text.IndexOf('\n') + 1;
        var lines = new List<string>();
        var i = start;
        while (i < text.Length)
        {
            var end = text.IndexOf('\n', i);
            // TrimEnd('\r') lets CRLF files use the same line logic; a last line without a newline
            // runs to the end of the text.
            var line = (end < 0 ? text[i..] : text[i..end]).TrimEnd('\r');
            var next = end < 0 ? text.Length : end + 1;
            // A closing fence may be "---" or "...", with surrounding whitespace ignored. Example:
            // "---\ntitle: A\n---\nBody" yields Title "A" and body "Body".
            if (line.Trim() is "---" or "...")
            {
                // Only now is it certain that this is front matter and not an hr.
                foreach (var f in lines) Read(meta, f);
                return (meta, text[next..]);
            }
            // Lines are only buffered here and are parsed once the closing fence is found, so an
            // unclosed block leaves meta untouched.
            lines.Add(line);
            i = next;
        }
        // No closing fence: the whole file is body.
        return (new FrontMatter(), text);
    }

    /// <summary>
    /// Parses one front matter line into the matching FrontMatter property. Unknown keys and values
    /// that fail to parse are ignored, so the property keeps whatever it had.
    /// </summary>
    private static void Read(FrontMatter m, string line)
    {
        // Lines starting with '#' are YAML-style comments.
        if (line.TrimStart().StartsWith('#')) return;
        // The key ends at the first colon, so a value may contain colons: "title: A: B" gives key
        // "title" and value "A: B".
        var colon = line.IndexOf(':');
        // A line with no colon, or one that starts with a colon, has no key and is skipped.
        if (colon <= 0) return;
        // Lower-casing the key lets "TranslationOf" and "translationof" both match.
        var key = line[..colon].Trim().ToLowerInvariant();
        var value = Scalar(line[(colon + 1)..].Trim());
        switch (key)
        {
            case "title": m.Title = value; break;
            case "summary": m.Summary = value; break;
            case "icon": m.Icon = value; break;
            // A non-integer sort such as "ten" fails TryParse, no case matches, and Sort stays
            // null.
            case "sort"
                when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n):
                m.Sort = n;
                break;
            case "translationof" or "translation_of": m.TranslationOf = value; break;
            case "draft" when Bool(value) is { } b: m.Draft = b; break;
            // "published" is the inverse of "draft" and writes the same property, so whichever of
            // the two keys comes later wins.
            case "published" when Bool(value) is { } b: m.Draft = !b; break;
            // Any format value other than "html", in any casing, becomes "md".
            case "format": m.Format = value.Trim().ToLowerInvariant() == "html" ? "html" : "md"; break;
        }
    }

    /// <summary>
    /// Returns null for anything not in the two lists, which leaves Draft unset instead of
    /// guessing.
    /// </summary>
    private static bool? Bool(string v) => v.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => null,
    };

    /// <summary>A quoted string is unescaped; anything else is taken as it is, up to a comment.</summary>
    private static string Scalar(string v)
    {
        // Double-quoted values undo the escapes that Quote writes. Example: "\"Say \\\"hi\\\"\""
        // becomes Say "hi".
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
        {
            var sb = new StringBuilder();
            for (var i = 1; i < v.Length - 1; i++)
            {
                // A backslash that is the last character before the closing quote has nothing to
                // escape, so it is kept as a literal character.
                if (v[i] != '\\' || i + 1 >= v.Length - 1) { sb.Append(v[i]); continue; }
                var c = v[++i];
                switch (c)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 't': sb.Append('\t'); continue;
                    case 'r': sb.Append('\r'); continue;
                    case 'u' when i + 4 < v.Length
                        && int.TryParse(v.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u):
                        sb.Append((char)u);
                        i += 4;
                        continue;
                    case '0': continue;
                    // Any other escaped character, such as \\ or \", stands for itself.
                    default: sb.Append(c); continue;
                }
            }
            return sb.ToString();
        }
        // Single-quoted values follow the YAML rule that '' means one quote: 'it''s' becomes it's.
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'')
            return v[1..^1].Replace("''", "'");
        // An unquoted value ends at " #", so "20 # first" yields "20". A '#' with no space before
        // it stays part of the value.
        var hash = v.IndexOf(" #", StringComparison.Ordinal);
        return (hash < 0 ? v : v[..hash]).Trim();
    }

    /// <summary>
    /// Escapes exactly the characters that Scalar unescapes, so a title containing quotes,
    /// backslashes or newlines stays on one line and reads back unchanged.
    /// </summary>
    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

    /// <summary>Renders a page: the front matter written by hand, then the body.</summary>
    public static string Write(FrontMatter m, string body)
    {
        // Properties that are null or empty are left out, so Read leaves them null and PlanAsync
        // treats them as "keep the stored value" on re-import. Title is written even when empty.
        var sb = new StringBuilder("---\n");
        if (m.Title is not null) sb.Append("title: ").Append(Quote(m.Title)).Append('\n');
        if (!string.IsNullOrEmpty(m.Summary)) sb.Append("summary: ").Append(Quote(m.Summary)).Append('\n');
        if (!string.IsNullOrEmpty(m.Icon)) sb.Append("icon: ").Append(Quote(m.Icon)).Append('\n');
        if (m.Sort is { } n) sb.Append("sort: ").Append(n.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (!string.IsNullOrEmpty(m.TranslationOf)) sb.Append("translationOf: ").Append(Quote(m.TranslationOf)).Append('\n');
        if (m.Draft is { } d) sb.Append("draft: ").Append(d ? "true" : "false").Append('\n');
        // "md" is the default and is never written; only html pages carry a format line.
        if (m.Format == "html") sb.Append("format: html\n");
        return sb.Append("---\n").Append(body).ToString();
    }

    // --------------------------------------------------------------------- export

    /// <summary>Every published page and every draft, all versions of all languages.</summary>
    public static async Task<byte[]> ExportAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Reads every page once, builds one DocTree per language and version pair, and writes each
        // node of each tree as an entry, followed by the images the page bodies reference.
        var store = new DocsStore(ctx.Data);
        var versions = await store.VersionsAsync(ct);
        var defVersion = DocsStore.DefaultVersion(versions);
        var defLocale = DocsUrls.Default(ctx);

        var all = await store.AllPagesAsync(ct);
        // The pairs are ordered default language first, then by language and version, before each
        // gets a tree built from its own pages.
        var trees = all
            .Select(p => (p.Locale, p.Version))
            .Distinct()
            .OrderBy(s => s.Locale == defLocale ? 0 : 1)
            .ThenBy(s => s.Locale).ThenBy(s => s.Version)
            .ToDictionary(s => s, s => DocTree.Build(all.Where(p => p.Locale == s.Locale && p.Version == s.Version)));

        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive after the archive is disposed. Disposing it at
        // the end of this block writes the zip directory, which must happen before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var ((locale, version), tree) in trees)
            {
                foreach (var node in tree.Flat)
                {
                    var p = node.Page;
                    // A translation names its source page by URL, so it keeps its link
                    // when the archive is imported on an empty database.
                    string? translationOf = null;
                    // Only pages outside the default language that share a GroupKey with another
                    // page can name a source page.
                    if (locale != defLocale && p.GroupKey.Length > 0)
                    {
                        // The source is the default-language page with the same GroupKey in the
                        // same version, and its tree path becomes translationOf. If no such page
                        // exists, the field is left out.
                        var origin = all.FirstOrDefault(o =>
                            o.GroupKey == p.GroupKey && o.Locale == defLocale && o.Version == version);
                        if (origin is not null && trees.TryGetValue((defLocale, version), out var sourceTree))
                            translationOf = sourceTree.Find(origin.Id)?.Path;
                    }
                    var meta = new FrontMatter
                    {
                        Title = p.Title,
                        Summary = p.Summary,
                        Icon = p.Icon,
                        Sort = p.Sort,
                        TranslationOf = translationOf,
                        Draft = !p.Published,
                        Format = p.Format == "html" ? "html" : null,
                    };
                    var entry = zip.CreateEntry(
                        EntryName(locale, version, defVersion, node.Path),
                        CompressionLevel.Optimal);
                    await using var s = entry.Open();
                    // UTF-8 without a byte order mark; Split would also accept one.
                    var bytes = new UTF8Encoding(false).GetBytes(Write(meta, p.Body));
                    await s.WriteAsync(bytes, ct);
                }
            }

            var media = new DocsMedia(ctx.Site);
            // Each distinct reference found in any body is visited once, even if many pages use
            // it.
            foreach (var reference in all.SelectMany(p => DocsMedia.References(p.Body))
                         .Distinct(StringComparer.Ordinal))
            {
                // Only local /uploads/ links whose file name NameOf can extract are packed, as
                // media/{name}.
                if (!reference.StartsWith("/uploads/", StringComparison.Ordinal)
                    || DocsMedia.NameOf(reference) is null) continue;
                var f = await media.ReadAsync(reference, ct);
                if (f is null)
                {
                    // No local file behind the link: the archive cannot carry what is not
                    // here, and the page keeps its reference.
                    if (media.Supported) continue;
                    break;
                }
                var entry = zip.CreateEntry("media/" + DocsMedia.NameOf(reference), CompressionLevel.Optimal);
                await using var s = entry.Open();
                await s.WriteAsync(f.Content, ct);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Example: locale "de", version "1.0", default version "2.0", path
    /// "erste-schritte/installation" gives "de/v/1.0/erste-schritte/installation.md". A page in the
    /// default version, or with no version, gets no "/v/" part.
    /// </summary>
    public static string EntryName(string locale, string version, string defVersion, string path) =>
        locale + (version.Length > 0 && version != defVersion ? "/v/" + version : "") + "/" + path + ".md";

    // --------------------------------------------------------------------- import

    /// <summary>Reads an archive. Anything that is not a usable page is reported, not dropped.</summary>
    public static ImportSet Read(Stream zipStream, IReadOnlyCollection<string> languages)
    {
        // Collects the pages, the images keyed by file name and the problems found while reading.
        // Nothing here touches the database.
        var files = new List<DocFile>();
        var media = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        ZipArchive zip;
        // A stream that is not a zip archive yields an ImportSet with only the "zip" problem; the
        // stream itself stays open.
        try { zip = new ZipArchive(zipStream, ZipArchiveMode.Read, true); }
        catch (InvalidDataException) { problems.Add("zip"); return new ImportSet(files, media, problems); }

        using (zip)
        {
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                // Backslash separators and leading slashes are normalised so names written on
                // other platforms split the same way.
                var name = entry.FullName.Replace('\\', '/').TrimStart('/');
                if (name.EndsWith('/')) continue;   // directory
                var rel = name.Split('/', StringSplitOptions.RemoveEmptyEntries);

                // Media is matched by file name against /uploads/{name}.
                if (DocsMedia.IsImage(name) && rel.Length > 1 && rel[..^1].Any(f =>
                    f.Equals("media", StringComparison.OrdinalIgnoreCase)))
                {
                    if (media.Count >= MaxFiles) { problems.Add("tooMany"); return new ImportSet(files, media, problems); }
                    var data = ReadAll(entry, ref total);
                    if (data is null) { problems.Add("tooBig"); return new ImportSet(files, media, problems); }
                    media[rel[^1]] = data;
                    continue;
                }
                // Entries that are neither media images nor .md files are ignored silently, not
                // reported.
                if (!name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
                if (files.Count >= MaxFiles) { problems.Add("tooMany"); return new ImportSet(files, media, problems); }

                // "[..^3]" removes the ".md" suffix checked above before the name is split into
                // segments.
                var segments = name[..^3].Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Paths with "." or ".." segments are reported by entry name and skipped.
                if (segments.Any(s => s is "." or ".."))
                {
                    problems.Add(name);
                    continue;
                }
                // The first segment that is a known language marks the locale. Up to two wrapper
                // folders may come before it, and at least one segment must follow it.
                var li = segments.FindIndex(s => languages.Contains(s.ToLowerInvariant()));
                if (li < 0 || li > 2 || segments.Count - li < 2)
                {
                    problems.Add(name);
                    continue;
                }
                var locale = segments[li].ToLowerInvariant();
                var tail = segments.Skip(li + 1).ToList();
                var version = "";
                // A "v/{version}/" prefix counts only when at least one path segment follows it.
                // Example: de/v/1.0/a.md gives version "1.0" and path "a", while de/v/x.md stays
                // the page path "v/x".
                if (tail.Count >= 3 && tail[0] == "v")
                {
                    version = tail[1];
                    tail = tail.Skip(2).ToList();
                }
                // Each remaining segment goes through PluginText.Slugify, and the results are
                // joined into the page path.
                var path = string.Join("/", tail.Select(PluginText.Slugify));

                var bytes = ReadAll(entry, ref total);
                if (bytes is null) { problems.Add("tooBig"); return new ImportSet(files, media, problems); }
                // The body is decoded as UTF-8; a byte order mark is removed later by Split.
                var text = new UTF8Encoding(false).GetString(bytes);
                var (meta, body) = Split(text);
                files.Add(new DocFile(name, locale, version, path, meta, body));
            }
        }
        return new ImportSet(files, media, problems);
    }

    /// <summary>
    /// Copies one entry into memory while adding its decompressed size to the shared total. Returns
    /// null as soon as the total across all entries passes MaxBytes.
    /// </summary>
    private static byte[]? ReadAll(ZipArchiveEntry entry, ref long total)
    {
        using var s = entry.Open();
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            total += n;
            if (total > MaxBytes) return null;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>Same trailing newline the editor stores, so a re-export is byte-identical.</summary>
    public static string CleanBody(string body)
    {
        // Example: "text\n\n  " becomes "text\n", and a body of only whitespace becomes "".
        var t = body.TrimEnd();
        return t.Length == 0 ? "" : t + "\n";
    }

    // --------------------------------------------------------------------- plan

    /// <summary>CRLF from a Windows editor or git autocrlf must not read as a change.</summary>
    private static string Same(string body) => body.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();

    /// <summary>Title from the slug when nothing else offers one: "erste-schritte" -> "Erste schritte".</summary>
    public static string TitleFromSlug(string slug)
    {
        // Dashes and underscores become spaces and only the first letter is upper-cased. A slug
        // with nothing else, such as "--", is returned unchanged.
        var s = slug.Replace('-', ' ').Replace('_', ' ').Trim();
        return s.Length == 0 ? slug : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// What the archive would change, without touching the database. The comparison is
    /// against the stored page with the same normalisation the editor uses, so "unchanged"
    /// really is unchanged.
    /// </summary>
    public static async Task<List<PlanItem>> PlanAsync(
        IPluginContext ctx, ImportSet import, DocsMedia media, CancellationToken ct)
    {
        // Builds one PlanItem per file with status "new", "changed", "unchanged" or "error",
        // checking each file against the stored trees and against the other files in the same
        // archive.
        var files = import.Files;
        var store = new DocsStore(ctx.Data);
        var versions = await store.VersionsAsync(ct);
        var defVersion = DocsStore.DefaultVersion(versions);
        var defLocale = DocsUrls.Default(ctx);
        var all = await store.AllPagesAsync(ct);
        var trees = new Dictionary<(string, string), DocTree>();
        // Trees are built lazily from the single page read and cached per language and version.
        DocTree Load(string l, string v) => trees.TryGetValue((l, v), out var t)
            ? t
            : trees[(l, v)] = DocTree.Build(all.Where(p => p.Locale == l && p.Version == v));
        string Version(DocFile f) => f.Version.Length > 0 ? f.Version : defVersion;
        // Keyed by the version the page will have after import, the same way the rows
        // below are: an unversioned file lands in the default version.
        var incoming = files.Select(f => (f.Locale, Version(f), f.Path)).ToHashSet();

        var plan = new List<PlanItem>();
        var seen = new HashSet<(string, string, string)>();

        // Parents before children, default language before its translations.
        foreach (var f in files.OrderBy(f => f.Locale == defLocale ? 0 : 1)
                     .ThenBy(f => f.Locale).ThenBy(f => f.Version)
                     .ThenBy(f => f.Path.Count(c => c == '/')).ThenBy(f => f.Meta.Sort ?? long.MaxValue)
                     .ThenBy(f => f.Path, StringComparer.Ordinal))
        {
            var version = Version(f);
            var segments = f.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            // A file whose version is unknown has no existing page; it is reported below.
            var existing = f.Version.Length > 0 && !versions.Any(v => v.Name == f.Version)
                ? null
                : Load(f.Locale, version).ByPath(segments);
            var title = (f.Meta.Title ?? "").Trim();
            // Title fallback order: the front matter title, then the stored title, then one made
            // from the last slug.
            if (title.Length == 0) title = existing?.Page.Title ?? TitleFromSlug(segments.LastOrDefault() ?? f.Path);

            // Duplicates are checked on the version after import. Example: with "2.0" as the
            // default, de/x.md and de/v/2.0/x.md have the same key, and the second one in sort
            // order becomes an error.
            if (!seen.Add((f.Locale, version, f.Path)))
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errTwice")));
                continue;
            }
            if (!DocsUrls.Publishes(ctx, f.Locale))
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errLocale", f.Locale)));
                continue;
            }
            if (f.Version.Length > 0 && !versions.Any(v => v.Name == f.Version))
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errVersion", f.Version)));
                continue;
            }
            if (segments.Count == 0 || segments.Any(s => s.Length == 0))
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errPath")));
                continue;
            }
            // Paths deeper than six segments are rejected.
            if (segments.Count > DocsStore.MaxDepth)
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errDepth", DocsStore.MaxDepth)));
                continue;
            }
            if (DocsStore.ReservedSlugs.Contains(segments[0]))
            {
                plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errReserved", segments[0])));
                continue;
            }
            // A child is accepted only if its parent path exists, either stored or elsewhere in
            // this archive.
            if (segments.Count > 1)
            {
                var parent = segments.Take(segments.Count - 1).ToList();
                if (Load(f.Locale, version).ByPath(parent) is null
                    && !incoming.Contains((f.Locale, version, string.Join("/", parent))))
                {
                    plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(), ctx.T("docs.io.errParent", string.Join("/", parent))));
                    continue;
                }
            }
            var translationOf = f.Meta.TranslationOf?.Trim().Trim('/') ?? "";
            // translationOf is checked only outside the default language, and its segments are
            // slugified the same way Read slugifies paths before the default-language tree is
            // searched.
            if (translationOf.Length > 0 && f.Locale != defLocale)
            {
                var target = translationOf.Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(PluginText.Slugify).ToList();
                if (Load(defLocale, version).ByPath(target) is null
                    && !incoming.Contains((defLocale, version, string.Join("/", target))))
                {
                    plan.Add(new PlanItem(f, "error", title, Array.Empty<string>(),
                        ctx.T("docs.io.errTranslation", translationOf, defLocale.ToUpperInvariant())));
                    continue;
                }
            }

            // Local images are mapped to the file that is already under that name; images
            // that are new and still in the archive are added on apply; everything else
            // stays as it is and is reported.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var newImages = new List<string>();
            var notes = new List<string>();
            foreach (var reference in DocsMedia.References(f.Body))
            {
                var img = DocsMedia.NameOf(reference);
                if (img is null) continue;
                // An image in the archive is mapped to the URL that FindAsync returns for its name
                // and bytes. Otherwise, when media is supported, it is queued once, ignoring case,
                // to be added on apply.
                if (import.Media.TryGetValue(img, out var bytes))
                {
                    var found = await media.FindAsync(img, bytes, ct);
                    if (found is not null) map[reference] = found;
                    else if (media.Supported && !newImages.Contains(img, StringComparer.OrdinalIgnoreCase))
                        newImages.Add(img);
                }
                else if (reference.StartsWith("/uploads/", StringComparison.Ordinal)
                    && media.Supported && await media.ReadAsync(reference, ct) is null)
                {
                    notes.Add(ctx.T("docs.io.imageMissing", img));
                }
            }
            if (newImages.Count > 0) notes.Insert(0, ctx.T("docs.io.fImages", newImages.Count));
            // References without a mapping keep their text, so the compared body matches what
            // would be stored.
            var body = DocsMedia.Rewrite(f.Body, r => map.TryGetValue(r, out var u) ? u : null);

            if (existing is null)
            {
                plan.Add(new PlanItem(f, "new", title, notes) { NewImages = newImages });
                continue;
            }

            var p = existing.Page;
            var changes = new List<string>();
            // Each field is compared only if the front matter sets it; a missing key means "keep",
            // so a file without front matter can only differ in its body.
            if (f.Meta.Title is not null && title != p.Title) changes.Add(ctx.T("docs.io.fTitle"));
            if (f.Meta.Summary is not null && f.Meta.Summary.Trim() != p.Summary) changes.Add(ctx.T("docs.io.fSummary"));
            // The icon goes through DocsHtml.Icon before it is compared with the stored icon.
            if (f.Meta.Icon is not null && DocsHtml.Icon(f.Meta.Icon) != p.Icon) changes.Add(ctx.T("docs.io.fIcon"));
            if (f.Meta.Sort is { } so && so != p.Sort) changes.Add(ctx.T("docs.io.fSort"));
            if (f.Meta.Draft is { } dr && dr != !p.Published) changes.Add(ctx.T(dr ? "docs.io.fDraft" : "docs.io.fPublished"));
            if ((f.Meta.Format ?? p.Format) != p.Format) changes.Add(ctx.T("docs.io.fFormat"));
            if (Same(body) != Same(p.Body)) changes.Add(ctx.T("docs.io.fBody"));
            // A translation link counts as a change only when the stored page has no GroupKey yet.
            if (translationOf.Length > 0 && f.Locale != defLocale && p.GroupKey.Length == 0)
                changes.Add(ctx.T("docs.io.fTranslation"));

            // Notes are added after this decision, so a note alone leaves a page "unchanged",
            // while images still to be added make it "changed".
            var changed = changes.Count > 0 || newImages.Count > 0;
            changes.AddRange(notes);
            plan.Add(new PlanItem(f, changed ? "changed" : "unchanged", title, changes) { NewImages = newImages });
        }
        return plan;
    }

    /// <summary>
    /// Adds the images the pages need from the archive, then writes the pages. A second run
    /// finds what the first one added, so the request may simply be repeated.
    /// </summary>
    public static async Task<(int Written, int Added, List<string> Failed)> ApplyAsync(
        IPluginContext ctx, ImportSet import, IReadOnlyList<PlanItem> plan,
        DocsMedia media, CancellationToken ct)
    {
        // Returns how many pages were written, how many images were added, and one message per
        // image or page that failed.
        var written = 0;
        var failed = new List<string>();
        // Only "new" and "changed" rows are written; "error" and "unchanged" rows are left alone.
        var todo = plan.Where(i => i.Status is "new" or "changed").ToList();

        var urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        // Only archive images that a page being written references by name are considered. The
        // comparison ignores case on both sides.
        var named = import.Media.Keys.Intersect(
            todo.SelectMany(i => DocsMedia.References(i.File.Body)).Select(DocsMedia.NameOf)!,
            StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (img, bytes) in import.Media)
        {
            if (!named.Contains(img)) continue;
            // An image already found by FindAsync is reused, not added again, which lets the same
            // apply run twice without duplicating images.
            var url = await media.FindAsync(img, bytes, ct);
            if (url is null)
            {
                var (u, err) = await media.AddAsync(img, bytes, ct);
                if (u is null)
                {
                    // An "unsupported" result is skipped silently, because the plan page has
                    // already warned that images cannot be stored.
                    if (err != "unsupported") failed.Add("media/" + img + ": " + err);
                    continue;
                }
                url = u;
                added++;
            }
            urls[img] = url;
        }

        var batch = new DocsBatch();
        foreach (var it in todo)
        {
            var f = it.File;
            // References are replaced by image name here, so every link to a stored or newly added
            // image points at its current URL.
            var body = DocsMedia.Rewrite(f.Body, r =>
                DocsMedia.NameOf(r) is { } img && urls.TryGetValue(img, out var u) ? u : null);
            var row = new JsonObject
            {
                ["path"] = f.Path,
                ["locale"] = f.Locale,
                ["version"] = f.Version,
                ["title"] = it.Title,
                ["body"] = CleanBody(body),
            };
            // As in the plan, optional fields go into the row only when the front matter sets
            // them, so unset fields do not overwrite stored values.
            if (f.Meta.Summary is not null) row["summary"] = f.Meta.Summary;
            if (f.Meta.Icon is not null) row["icon"] = f.Meta.Icon;
            if (f.Meta.Sort is { } s) row["sort"] = s;
            if (f.Meta.Draft is { } d) row["published"] = !d;
            if (f.Meta.Format is { } fmt) row["format"] = fmt;
            if (!string.IsNullOrWhiteSpace(f.Meta.TranslationOf)) row["translationOf"] = f.Meta.TranslationOf;

            // All rows share one DocsBatch. The author is the current user, or "import" when the
            // user name is empty.
            var result = await DocsOps.UpsertAsync(ctx, row, ct, ctx.User.Name.Length > 0 ? ctx.User.Name : "import", batch);
            // A failing row does not stop the loop; its entry name and error are collected and the
            // next row is tried.
            if (result["error"] is not null) failed.Add(f.Entry + ": " + result["error"]);
            else written++;
        }
        return (written, added, failed);
    }

    // --------------------------------------------------------------------- page

    public static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;

        // Export: GET with ?export=1.
        if (!req.IsPost && req.Q("export") == "1")
        {
            var bytes = await ExportAsync(ctx, ct);
            return PluginResult.File(bytes, "application/zip",
                "docs-" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".zip");
        }

        if (req.IsPost)
        {
            switch (req.Action)
            {
                case "check":
                {
                    var file = req.File("zip");
                    // The size check is on the uploaded, compressed file. ReadAll caps the
                    // decompressed size separately.
                    if (file is null || file.Length == 0)
                        return PluginResult.Redirect(Url, ctx.T("docs.io.noFile"), true);
                    if (file.Length > MaxBytes)
                        return PluginResult.Redirect(Url, ctx.T("docs.io.tooBig"), true);
                    using var copy = new MemoryStream();
                    await using (var src = file.OpenRead()) await src.CopyToAsync(copy, ct);
                    // Rewinds the copy so SaveAsync stores it from the first byte.
                    copy.Position = 0;
                    await ctx.Files.SaveAsync(Stash, copy, ct);
                    // The plan is built from the same bytes that were stored, so the hash in the
                    // form matches the stashed archive.
                    return await ShowPlanAsync(ctx, copy.ToArray(), ct);
                }
                case "apply":
                {
                    var bytes = await StashedAsync(ctx, ct);
                    // A missing stash, or a hash that differs because another check replaced the
                    // stash, sends the user back instead of applying an archive they did not
                    // review.
                    if (bytes is null || Hash(bytes) != req.F("hash"))
                        return PluginResult.Redirect(Url, ctx.T("docs.io.expired"), true);
                    var import = Read(new MemoryStream(bytes), Languages(ctx));
                    var media = new DocsMedia(ctx.Site);
                    // The plan is rebuilt rather than carried over from the check request, so it
                    // reflects the database as it is now.
                    var plan = await PlanAsync(ctx, import, media, ct);
                    var result = await ApplyAsync(ctx, import, plan, media, ct);
                    await ctx.Files.DeleteAsync(Stash, ct);
                    var unchanged = plan.Count(i => i.Status == "unchanged");
                    // Errors are the error rows of the plan plus every image or page that failed
                    // on apply. Only the first five failure messages go into the message.
                    var errors = plan.Count(i => i.Status == "error") + result.Failed.Count;
                    var msg = ctx.T("docs.io.done", result.Written, unchanged, errors)
                        + (result.Added > 0 ? " " + ctx.T("docs.io.imagesDone", result.Added) : "")
                        + (result.Failed.Count > 0 ? " " + string.Join(" · ", result.Failed.Take(5)) : "");
                    return PluginResult.Redirect(Url, msg, errors > 0);
                }
                case "cancel":
                    await ctx.Files.DeleteAsync(Stash, ct);
                    return PluginResult.Redirect(Url);
            }
        }

        // Any other request, including a plain visit or an unknown action, discards a pending
        // import before the start page is shown.
        await ctx.Files.DeleteAsync(Stash, ct);
        var total = await new DocsStore(ctx.Data).Pages.CountAsync(ct: ct);

        var export = Ui.Card(ctx.T("docs.io.exportTitle"),
            Ui.Muted(ctx.T("docs.io.exportHelp", total)),
            Ui.Button(ctx.T("docs.io.exportButton"), Url + "?export=1", UiButtonKind.Primary, icon: "ti-download"));

        var importCard = Ui.Card(ctx.T("docs.io.importTitle"),
            Ui.Muted(ctx.T("docs.io.importHelp")),
            Ui.Html("<pre style=\"margin:0;white-space:pre-wrap;font-size:.86em\">"
                + E(Example) + "</pre>"),
            Ui.Form(Ui.File("zip", ctx.T("docs.io.file"), ".zip,application/zip") with { Required = true },
                Ui.FormActions(Ui.Submit(ctx.T("docs.io.check"), action: "check", icon: "ti-list-check"))) with { Upload = true, Narrow = true });

        return PluginResult.Page(Ui.Stack(export, importCard), ctx.T("docs.admin.transfer"));
    }

    /// <summary>Languages that may appear in an archive: the URL languages plus the default.</summary>
    private static IReadOnlyCollection<string> Languages(IPluginContext ctx) =>
        new HashSet<string>(DocsUrls.Languages(ctx), StringComparer.OrdinalIgnoreCase) { DocsUrls.Default(ctx) };

    // ---- two-pass bookkeeping ---------------------------------------------

    private static async Task<byte[]?> StashedAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Yields null when nothing is stored, which apply treats as an expired import.
        await using var s = await ctx.Files.OpenAsync(Stash, ct);
        if (s is null) return null;
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the archive bytes. Check puts it in a hidden field, and apply
    /// compares it with the stashed archive.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static async Task<PluginResult> ShowPlanAsync(IPluginContext ctx, byte[] bytes, CancellationToken ct)
    {
        // The archive is parsed again from the bytes just stored, so the page shows exactly what
        // apply would replay.
        var import = Read(new MemoryStream(bytes), Languages(ctx));
        var problems = import.Problems;
        var media = new DocsMedia(ctx.Site);
        var plan = await PlanAsync(ctx, import, media, ct);

        // Every status has a key even when its count is zero, so the lookups below cannot fail.
        var count = new[] { "new", "changed", "unchanged", "error" }
            .ToDictionary(s => s, s => plan.Count(i => i.Status == s));

        var notes = new List<UiNode>();
        // Warns when the archive carries images but media cannot be stored, since none of them
        // will be added.
        if (import.Media.Count > 0 && !media.Supported)
            notes.Add(Ui.Alert(ctx.T("docs.io.imagesUnsupported", import.Media.Count), UiTone.Warning));
        var newImages = plan.Where(i => i.Status is "new" or "changed")
            .SelectMany(i => i.NewImages).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (newImages > 0)
            notes.Add(Ui.Alert(ctx.T("docs.io.imagesNew", newImages), UiTone.Info));
        if (problems.Contains("zip"))
            notes.Add(Ui.Alert(ctx.T("docs.io.notZip"), UiTone.Danger));
        if (problems.Contains("tooBig"))
            notes.Add(Ui.Alert(ctx.T("docs.io.tooBig"), UiTone.Danger));
        if (problems.Contains("tooMany"))
            notes.Add(Ui.Alert(ctx.T("docs.io.tooMany", MaxFiles), UiTone.Danger));
        // Problems other than the three fixed codes are entry names of skipped files; the alert
        // shows at most eight of them.
        var skipped = problems.Where(p => p is not ("zip" or "tooBig" or "tooMany")).ToList();
        if (skipped.Count > 0)
            notes.Add(Ui.Alert(ctx.T("docs.io.skipped", skipped.Count, string.Join(", ", skipped.Take(8))), UiTone.Warning));
        notes.Add(Ui.Alert(ctx.T("docs.io.summary", count["new"], count["changed"], count["unchanged"], count["error"]),
            count["new"] + count["changed"] > 0 ? UiTone.Info : UiTone.Success));

        UiNode Status(string s) => s switch
        {
            "new" => Ui.Badge(ctx.T("docs.io.sNew"), UiTone.Success),
            "changed" => Ui.Badge(ctx.T("docs.io.sChanged"), UiTone.Warning),
            "unchanged" => Ui.Badge(ctx.T("docs.io.sUnchanged"), UiTone.Neutral),
            _ => Ui.Badge(ctx.T("docs.io.sError"), UiTone.Danger),
        };

        // Each row shows an error in place of the change list when the file has one.
        var rows = plan.Select(i => Ui.RowFor(i.File.Entry + " " + i.Title,
            Status(i.Status),
            i.File.Locale.ToUpperInvariant() + (i.File.Version.Length > 0 ? " · " + i.File.Version : ""),
            Ui.Html("<code>" + E(i.File.Path) + "</code>"),
            i.Title,
            i.Error ?? string.Join(", ", i.Changes)));

        notes.Add(Ui.Table(
            new[]
            {
                Ui.Column(ctx.T("docs.io.colStatus")),
                Ui.Column(ctx.T("docs.io.colLang")),
                Ui.Column(ctx.T("docs.io.colPath")),
                Ui.Column(ctx.T("docs.admin.colTitle")),
                Ui.Column(ctx.T("docs.io.colWhat")),
            },
            rows,
            searchPlaceholder: ctx.T("docs.admin.search"),
            emptyText: ctx.T("docs.io.empty")));

        // The apply button appears only when at least one page would be written; cancel is always
        // offered.
        var apply = count["new"] + count["changed"];
        notes.Add(Ui.Form(
            Ui.Hidden("hash", Hash(bytes)),
            Ui.FormActions(
                apply > 0 ? Ui.Submit(ctx.T("docs.io.apply", apply), UiButtonKind.Primary, action: "apply",
                    confirm: ctx.T("docs.io.confirm", apply), icon: "ti-check") : null,
                Ui.Submit(ctx.T("docs.io.cancel"), UiButtonKind.Secondary, action: "cancel")
            )));

        return PluginResult.Page(Ui.Stack(notes.ToArray()), ctx.T("docs.io.planTitle"));
    }
}
