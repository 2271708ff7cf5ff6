// Stand-in for the CMS host's plug-in SDK (not the real one): the request context and the site.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

public interface IPluginContext
{
    IPluginData Data { get; }
    IPluginSettings Settings { get; }
    IPluginSite Site { get; }
    IPluginRequest Request { get; }
    IPluginUser User { get; }
    IPluginFiles Files { get; }
    IPluginBlock? Block { get; }
    string Locale { get; }
    string T(string key, params object?[] args);
    string RenderPart(string part, IReadOnlyDictionary<string, string> values);
    string AssetUrl(string file);
}

public interface IPluginBlock
{
    string? Get(string key);
}

public interface IPluginUser
{
    bool IsAdmin { get; }
    string Name { get; }
}

public interface IPluginRequest
{
    bool IsPost { get; }
    /// <summary>The posted <c>action</c> field.</summary>
    string Action { get; }
    string ApiCaller { get; }
    IReadOnlyDictionary<string, string> Form { get; }
    IReadOnlyDictionary<string, string> Query { get; }
    string F(string key);
    string Q(string key);
    string R(string key);
    JsonNode? Json();
    IPluginUpload? File(string key);
}

public interface IPluginUpload
{
    long Length { get; }
    Stream OpenRead();
}

public interface IPluginFiles
{
    Task SaveAsync(string name, Stream content, CancellationToken ct);
    Task<Stream?> OpenAsync(string name, CancellationToken ct);
    Task DeleteAsync(string name, CancellationToken ct);
}

public interface IPluginSite
{
    string DefaultCulture { get; }
    IReadOnlyList<string> Locales { get; }
    string LocalePrefix(string locale);
    string SanitizeHtml(string html);
    Task<PluginMediaFile?> ReadMediaAsync(string url, CancellationToken ct);
    Task<string?> FindMediaAsync(string name, byte[] content, CancellationToken ct);
    Task<PluginMediaResult> AddMediaAsync(string name, byte[] content, CancellationToken ct);
}

public record PluginMediaFile(byte[] Content);

public record PluginMediaResult(bool Ok, string? Url, string? Error);

public static class PluginText
{
    /// <summary>Lower case, ä ö ü ß as ae oe ue ss, other accents dropped, every other run of
    /// characters one dash, no dash at either end.</summary>
    public static string Slugify(string text)
    {
        var s = (text ?? "").ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().Trim('-');
    }
}
