// Stand-in for the CMS host's plug-in SDK (not the real one): what a handler answers.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

public enum PluginResultKind { Page, AdminPage, Fragment, NotFound, Redirect, Json, Status, File }

public sealed class PluginResult
{
    public PluginResultKind Kind { get; private init; }
    public int StatusCode { get; private init; } = 200;
    public string? Html { get; private init; }
    public UiNode? Body { get; private init; }
    public string? Title { get; private init; }
    public string? Description { get; private init; }
    public IReadOnlyList<KeyValuePair<string, string>> Head { get; private init; } = [];
    public IReadOnlyList<KeyValuePair<string, string>> Alternates { get; private init; } = [];
    public string? Url { get; private init; }
    public string? Message { get; private init; }
    public bool Error { get; private init; }
    public JsonNode? JsonBody { get; private init; }
    public byte[]? Content { get; private init; }
    public string? ContentType { get; private init; }
    public string? FileName { get; private init; }

    public static PluginResult Page(string html, string title, string? description, IReadOnlyList<KeyValuePair<string, string>> head)
        => new() { Kind = PluginResultKind.Page, Html = html, Title = title, Description = description, Head = head };

    public static PluginResult Page(UiNode body, string title) => new() { Kind = PluginResultKind.AdminPage, Body = body, Title = title };

    public static PluginResult Fragment(string html) => new() { Kind = PluginResultKind.Fragment, Html = html };

    public static PluginResult NotFound() => new() { Kind = PluginResultKind.NotFound, StatusCode = 404 };

    public static PluginResult Redirect(string url, string? message = null, bool error = false)
        => new() { Kind = PluginResultKind.Redirect, StatusCode = 302, Url = url, Message = message, Error = error };

    public static PluginResult Json(JsonNode node, int status) => new() { Kind = PluginResultKind.Json, JsonBody = node, StatusCode = status };

    public static PluginResult Status(int status) => new() { Kind = PluginResultKind.Status, StatusCode = status };

    public static PluginResult File(byte[] content, string contentType, string fileName)
        => new() { Kind = PluginResultKind.File, Content = content, ContentType = contentType, FileName = fileName };

    public PluginResult WithStatus(int status) => Copy(status, Alternates);

    public PluginResult WithAlternates(IReadOnlyList<KeyValuePair<string, string>> alternates) => Copy(StatusCode, alternates);

    private PluginResult Copy(int status, IReadOnlyList<KeyValuePair<string, string>> alternates) => new()
    {
        Kind = Kind, StatusCode = status, Html = Html, Body = Body, Title = Title, Description = Description, Head = Head,
        Alternates = alternates, Url = Url, Message = Message, Error = Error, JsonBody = JsonBody, Content = Content,
        ContentType = ContentType, FileName = FileName,
    };
}
