// Starts the stand-in host in-process on 127.0.0.1 with port 0 and talks HTTP to it, as a browser
// and an API caller would.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using NorreRo.Host;

namespace NorreRo.Plugin.Docs.Tests;

public sealed class Site : IAsyncDisposable
{
    private static long _revisions;
    private readonly WebApplication _app;
    private IPlaywright? _playwright;
    private IBrowser? _browser;

    public HttpClient Client { get; }
    public PluginHost Host { get; }

    private Site(WebApplication app, string address)
    {
        _app = app;
        Host = app.Services.GetRequiredService<PluginHost>();
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
        { BaseAddress = new Uri(address) };
    }

    public static async Task<Site> StartAsync(params string[] args)
    {
        var app = HostApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        var site = new Site(app, app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        // The plug-in keeps its rendered trees in static caches keyed by the data's revision: every
        // host of this test process starts its revision far from the others', so no two hosts meet there.
        await site.Host.Registry.Store.Table("meta").InsertAsync(new Dictionary<string, object?>
            { ["name"] = "rev", ["value"] = Interlocked.Add(ref _revisions, 1_000_000) }, default);
        return site;
    }

    public async Task<string> GetAsync(string url, HttpStatusCode status = HttpStatusCode.OK)
    {
        var r = await Client.GetAsync(url);
        Assert.Equal(status, r.StatusCode);
        return await r.Content.ReadAsStringAsync();
    }

    /// <summary>Posts a form and answers the response as it comes, a redirect not followed.</summary>
    public async Task<HttpResponseMessage> PostAsync(string url, params (string Key, string Value)[] form) =>
        await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));

    public async Task<(HttpStatusCode Status, JsonNode? Json)> SendJsonAsync(HttpMethod method, string url, string? json = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var r = await Client.SendAsync(request);
        var text = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
    }

    /// <summary>Puts pages in through the API, as {"pages":[…]}.</summary>
    public async Task PutPagesAsync(params object[] pages)
    {
        var (status, json) = await SendJsonAsync(HttpMethod.Put, "/api/p/docs/pages",
            new JsonObject { ["pages"] = System.Text.Json.JsonSerializer.SerializeToNode(pages) }.ToJsonString());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(json!["ok"]!.GetValue<bool>(), json.ToJsonString());
    }

    /// <summary>A page of Debian's Chromium, driven by Playwright, on this host, which may use the clipboard.</summary>
    public async Task<IPage> BrowseAsync()
    {
        _playwright = await Playwright.CreateAsync();
        _browser = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"],
        });
        var context = await _browser.NewContextAsync(new() { BaseURL = Client.BaseAddress!.ToString(), Permissions = ["clipboard-read", "clipboard-write"] });
        return await context.NewPageAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_browser is not null) await _browser.DisposeAsync();
        _playwright?.Dispose();
        Client.Dispose();
        await _app.DisposeAsync();
    }
}
