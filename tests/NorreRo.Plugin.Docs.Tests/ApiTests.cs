/*
 * Exercises the docs plug-in's JSON API on empty sites. One test runs a full round of put, list,
 * read and delete, a theory maps each refused request to its status code and an "error" field, and
 * a last test checks the batch size limit. SendJsonAsync returns the status together with the
 * parsed JSON.
 */
using System.Net;

namespace NorreRo.Plugin.Docs.Tests;

/// <summary>The HTTP API under /api/p/docs/ and the statuses it answers.</summary>
public class ApiTests
{
    [Fact]
    public async Task PagesCanBeListedReadPutAndDeleted()
    {
        await using var site = await Site.StartAsync();
        var (status, one) = await site.SendJsonAsync(HttpMethod.Put, "/api/p/docs/pages", """{"path":"start","title":"Start","body":"## A"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(one!["created"]!.GetValue<bool>());

        // The second item fails with 409 because its parent "fehlt" does not exist. The third item
        // updates "start" and changes only its summary.
        var (_, batch) = await site.SendJsonAsync(HttpMethod.Put, "/api/p/docs/pages",
            """{"pages":[{"path":"start/a","title":"A"},{"path":"fehlt/b","title":"B"},{"path":"start","summary":"Neu"}]}""");
        // Once any item fails, "ok" is false and "failed" counts the failures. The other items are
        // still written, as the listing below shows.
        Assert.False(batch!["ok"]!.GetValue<bool>());
        Assert.Equal(1, batch["failed"]!.GetValue<int>());
        Assert.Equal(409, batch["results"]![1]!["status"]!.GetValue<int>());
        Assert.Equal("fehlt/b", batch["results"]![1]!["path"]!.GetValue<string>());
        Assert.False(batch["results"]![2]!["created"]!.GetValue<bool>());

        var (_, list) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages?locale=de");
        Assert.Equal(["start", "start/a"], list!["pages"]!.AsArray().Select(p => p!["path"]!.GetValue<string>()));

        var (_, page) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages/1");
        Assert.Equal("Neu", page!["summary"]!.GetValue<string>());
        // The partial update kept the body that the first put wrote.
        Assert.Equal("## A", page["body"]!.GetValue<string>());
        Assert.Equal("start/a", page["children"]![0]!.GetValue<string>());

        var (deleted, gone) = await site.SendJsonAsync(HttpMethod.Delete, "/api/p/docs/pages/1");
        Assert.Equal(HttpStatusCode.OK, deleted);
        Assert.Equal("start", gone!["deleted"]!.GetValue<string>());
        var (_, after) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/pages");
        // Deleting "start" moves its child up, so "start/a" becomes "a".
        Assert.Equal("a", after!["pages"]![0]!["path"]!.GetValue<string>());

        var (_, versions) = await site.SendJsonAsync(HttpMethod.Get, "/api/p/docs/versions");
        Assert.Empty(versions!["versions"]!.AsArray());
    }

    /// <summary>
    /// The cases are a missing path, a seven-segment path, the path "suche", a new page with no
    /// title, a missing parent, an unknown locale or version, a translation of a missing page, an
    /// array body, a missing id, and an id that is not a number.
    /// </summary>
    [Theory]
    [InlineData("PUT", "pages", """{"title":"Kein Pfad"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"a/b/c/d/e/f/g","title":"Zu tief"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"suche","title":"Reserviert"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"neu"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"a/b","title":"Ohne Eltern"}""", HttpStatusCode.Conflict)]
    [InlineData("PUT", "pages", """{"path":"a","title":"Fremd","locale":"fr"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"a","title":"Version","version":"9"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "pages", """{"path":"en","title":"Übersetzung","locale":"en","translationOf":"fehlt"}""", HttpStatusCode.Conflict)]
    [InlineData("PUT", "pages", "[]", HttpStatusCode.BadRequest)]
    [InlineData("GET", "pages/42", null, HttpStatusCode.NotFound)]
    [InlineData("GET", "pages/abc", null, HttpStatusCode.BadRequest)]
    [InlineData("DELETE", "pages/42", null, HttpStatusCode.NotFound)]
    public async Task RefusalsAnswerTheirStatus(string method, string path, string? body, HttpStatusCode expected)
    {
        await using var site = await Site.StartAsync();
        var (status, json) = await site.SendJsonAsync(new HttpMethod(method), "/api/p/docs/" + path, body);
        Assert.Equal(expected, status);
        // Every refusal carries an "error" field as well as its status.
        Assert.NotNull(json!["error"]);
    }

    [Fact]
    public async Task BatchOfMoreThan500IsRefused()
    {
        await using var site = await Site.StartAsync();
        // Builds 501 items, one more than 500. The $$ raw string uses {{i}} for interpolation and
        // keeps single braces as literal JSON.
        var pages = string.Join(",", Enumerable.Range(0, 501).Select(i => $$"""{"path":"p{{i}}","title":"P"}"""));
        var (status, _) = await site.SendJsonAsync(HttpMethod.Put, "/api/p/docs/pages", "{\"pages\":[" + pages + "]}");
        // The whole batch is refused with 400 instead of per-item results.
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }
}
