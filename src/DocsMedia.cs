/*
 * Extracts link targets from item bodies, decides which point at stored images, rewrites them
 * through a caller-supplied map, and passes media reads, lookups and uploads to the host site. The
 * static helpers work on text alone. The instance methods share the Supported flag and a
 * cache from name and content to URL, so one missing host method disables all three bridge calls
 * for the life of the instance.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Docs;

/// <summary>Media in item bodies: link references, re-pointing links, and the host's media bridge (a host without it is a no-op).</summary>
internal sealed partial class DocsMedia(IPluginSite site)
{
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg"];

    /// <summary>False once the host turns out to lack the media bridge.</summary>
    public bool Supported { get; private set; } = true;

    /// <summary>Link targets in a body, markdown and HTML, distinct and in order of appearance.</summary>
    public static IReadOnlyList<string> References(string body)
    {
        var list = new List<string>();
        // All markdown targets are collected before HTML ones, and Distinct keeps the first
        // occurrence, so a target used both ways is listed at its markdown position.
        foreach (Match m in MdRx().Matches(body ?? "")) list.Add(m.Groups[2].Value);
        foreach (Match m in HtmlRx().Matches(body ?? "")) list.Add(m.Groups[2].Value);
        return list.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The served name an image reference points at, or null when it is not one.</summary>
    public static string? NameOf(string url)
    {
        // Query and fragment are cut first, so "/uploads/a.png?v=2" becomes "/uploads/a.png" and
        // yields "a.png".
        var clean = (url ?? "").Trim(); var cut = clean.IndexOfAny(['?', '#']); if (cut >= 0) clean = clean[..cut];
        // A colon rules out schemes such as http: or data:, and a leading double slash rules out
        // protocol-relative links.
        if (clean.Length == 0 || clean.Contains(':') || clean.StartsWith("//", StringComparison.Ordinal)) return null;
        if (clean.StartsWith('/') && !clean.StartsWith("/uploads/", StringComparison.Ordinal)) return null; // not stored media
        // Relative paths such as "img/b.gif" also reach here and keep only their last segment,
        // "b.gif".
        var name = clean[(clean.LastIndexOf('/') + 1)..];
        return name.Length > 0 && IsImage(name) ? name : null;
    }

    /// <summary>
    /// Path.GetExtension keeps the case, so lowercasing lets "A.PNG" match.
    /// </summary>
    public static bool IsImage(string name) => Extensions.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>Re-points markdown and HTML link targets through <paramref name="map"/>; null keeps.</summary>
    public static string Rewrite(string body, Func<string, string?> map) =>
        HtmlRx().Replace(MdRx().Replace(body ?? "", m => ReplaceUrl(m, map)),
            m => ReplaceUrl(m, map));

    /// <summary>The match with its target swapped for the mapped one, or unchanged when the map gives null.</summary>
    static string ReplaceUrl(Match m, Func<string, string?> map) =>
        map(m.Groups[2].Value) is { } url ? m.Groups[1].Value + url : m.Value;

    public async Task<PluginMediaFile?> ReadAsync(string url, CancellationToken ct)
    {
        if (!Supported) return null;
        // When the host lacks the media bridge, the call throws MissingMethodException. The flag
        // then stays false, and later calls return without touching the host.
        try { return await Read(site, url, ct); } catch (MissingMethodException) { Supported = false; return null; }
    }

    /// <summary>
    /// Keyed by name, ignoring case, and content. Null results are cached too, so a missed name
    /// with those bytes is not asked again.
    /// </summary>
    readonly Dictionary<string, string?> _found = new(StringComparer.OrdinalIgnoreCase);

    static string Key(string name, byte[] content) => name + "\n" + Convert.ToHexString(SHA256.HashData(content));

    public async Task<string?> FindAsync(string name, byte[] content, CancellationToken ct)
    {
        if (!Supported) return null;
        var key = Key(name, content);
        if (_found.TryGetValue(key, out var cached)) return cached;
        try { return _found[key] = await Find(site, name, content, ct); }
        catch (MissingMethodException) { Supported = false; return null; }
    }

    public async Task<(string? Url, string? Error)> AddAsync(string name, byte[] content, CancellationToken ct)
    {
        if (!Supported) return (null, "unsupported");
        try
        {
            var r = await Add(site, name, content, ct);
            // Only successful adds are cached, so a later FindAsync for the same name and content
            // returns the new URL without calling the host.
            if (r.Ok) _found[Key(name, content)] = r.Url;
            return r.Ok ? (r.Url, null) : (null, r.Error);
        }
        catch (MissingMethodException) { Supported = false; return (null, "unsupported"); }
    }

    /// <summary>
    /// Kept out of line so that the MissingMethodException from binding the host call is thrown
    /// inside the caller's try block rather than while the caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Task<PluginMediaFile?> Read(IPluginSite site, string url, CancellationToken ct) => site.ReadMediaAsync(url, ct);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static Task<string?> Find(IPluginSite site, string name, byte[] content, CancellationToken ct) => site.FindMediaAsync(name, content, ct);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static Task<PluginMediaResult> Add(IPluginSite site, string name, byte[] content, CancellationToken ct) => site.AddMediaAsync(name, content, ct);

    // Markdown images and inline links, ![alt](target) and [text](target).
    [GeneratedRegex(@"(!?\[[^\]\n]*\]\(\s*)([^\s)]+)")] private static partial Regex MdRx();
    // HTML images and links carrying a src or href.
    [GeneratedRegex("(\\b(?:src|href)\\s*=\\s*\")([^\"]+)")] private static partial Regex HtmlRx();
}
