/*
 * Builds every docs URL from three pieces: a locale prefix from the host, the fixed /docs root,
 * and an optional escaped /v/{id} segment, so Page and Search both extend Home. Languages and
 * Publishes decide which locales exist, with the default language always counted. Each call to a
 * newer host member sits in its own non-inlined helper behind a try/catch that falls back to a
 * plain answer. For example, with default culture "en" on a host without LocalePrefix, Search for
 * "de", version "2.0" and default version "1.0" gives "/de/docs/v/2.0/suche".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace NorreRo.Plugin.Docs;

/// <summary>Locale-aware URL building for the rendered site.
/// <para>
/// Docs links have the shape <c>{prefix}/docs</c>, where the prefix comes from the host for the
/// requested language. A non-default version goes in the path as <c>…/v/{id}</c>.
/// </para>
/// <para>
/// Locale resolution goes through <see cref="IPluginContext"/>, whose <c>Site</c> accessor may lack
/// newer members on older hosts. <see cref="Publishes"/> is the single place that decides whether a
/// locale is published at all.
/// </para>
/// </summary>
static class DocsUrls
{
    /// <summary>
    /// Appended directly after the prefix, so an empty prefix yields "/docs" as the default
    /// language's landing page.
    /// </summary>
    public const string Root = "/docs";

    /// <summary>The language docs fall back to.</summary>
    public static string Default(IPluginContext ctx) => ctx.Site.DefaultCulture;

    /// <summary>The language a request targets.</summary>
    public static string Current(IPluginContext ctx) =>
        string.IsNullOrEmpty(ctx.Locale) ? Default(ctx) : ctx.Locale;

    /// <summary>Every published docs language, as reported by <c>Site.Locales</c>. When the host reports
    /// an empty list or cannot provide one, the declared default is the one language known without
    /// guessing.</summary>
    public static IReadOnlyList<string> Languages(IPluginContext ctx)
    {
        // Only InvalidOperationException is caught here; any other exception from the host
        // propagates to the caller.
        try
        {
            var published = ctx.Site.Locales;
            // The host's list is returned as is, so its order and casing reach callers unchanged.
            if (published.Count > 0) return published;
        }
        catch (InvalidOperationException) { }
        // A single-element array holding the default culture.
        return new[] { Default(ctx) };
    }

    /// <summary>Whether <paramref name="locale"/> is one this site publishes docs under. The default
    /// language always is; anything else must be in the published list.</summary>
    public static bool Publishes(IPluginContext ctx, string locale) =>
        locale == Default(ctx) || Languages(ctx).Contains(locale, StringComparer.OrdinalIgnoreCase);

    /// <summary>The URL prefix for a language, as the host defines it.
    /// <para>
    /// Routed through <see cref="PrefixOf"/> rather than calling the host directly: a host predating the
    /// <c>Site.LocalePrefix</c> accessor doesn't have the member at all, and the resulting
    /// <c>MissingMethodException</c> is answered with an empty prefix for the default language and
    /// <c>/{lang}</c> otherwise.
    /// </para></summary>
    public static string Prefix(IPluginContext ctx, string locale)
    {
        // On the fallback path an empty locale counts as the default, so both "" and the default
        // give "", while "fr" with default "en" gives "/fr".
        try { return PrefixOf(ctx.Site, locale); }
        catch (MissingMethodException) { return string.IsNullOrEmpty(locale) || locale == Default(ctx) ? "" : "/" + locale; }
    }

    /// <summary>
    /// The runtime raises MissingMethodException when it compiles a method that references an
    /// absent member; keeping that reference out of Prefix lets the exception surface at this call,
    /// inside Prefix's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string PrefixOf(IPluginSite site, string locale) => site.LocalePrefix(locale);

    /// <summary>The landing page: <c>{prefix}/docs</c> for the default version, <c>{prefix}/docs/v/{id}</c> otherwise.</summary>
    public static string Home(IPluginContext ctx, string locale, string version, string defaultVersion)
        => Prefix(ctx, locale) + Root + (version.Length > 0 && version != defaultVersion ? "/v/" + Uri.EscapeDataString(version) : "");

    /// <summary>A page by its website path.</summary>
    public static string Page(IPluginContext ctx, string locale, string version, string defaultVersion, string path)
        => Home(ctx, locale, version, defaultVersion) + "/" + path;

    /// <summary>The search page's slug inside a locale. English keeps <c>search</c>; German is
    /// <c>suche</c>. The slug is unchanged between versions, so this is keyed off the locale alone.</summary>
    public static string SearchSegment(string locale) => locale == "de" ? "suche" : "search";

    /// <summary>A locale's search URL for one version.</summary>
    public static string Search(IPluginContext ctx, string locale, string version, string defaultVersion)
        => Home(ctx, locale, version, defaultVersion) + "/" + SearchSegment(locale);

    /// <summary>Apply hreflang alternates when the host supports them; leave the page untouched otherwise.</summary>
    /// <remarks>
    /// A host predating <c>WithAlternates</c> doesn't have the member at all. Reaching the call through
    /// this one guarded wrapper keeps the gap to a missing hreflang block instead of a broken page.
    /// </remarks>
    public static PluginResult WithTranslations(PluginResult page, IReadOnlyList<KeyValuePair<string, string>> alternates)
    {
        // Returning early means the host member is never reached when there are no alternates.
        if (alternates.Count == 0) return page;
        // On an older host the page goes out unchanged, without an hreflang block.
        try { return Alternates(page, alternates); }
        catch (MissingMethodException) { return page; }
    }

    /// <summary>
    /// Kept out of line for the same reason as PrefixOf, so the missing member is detected inside
    /// WithTranslations' try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static PluginResult Alternates(PluginResult page, IReadOnlyList<KeyValuePair<string, string>> alternates)
        => page.WithAlternates(alternates);

    /// <summary>Sanitise document HTML through the host's allowlist when it has one, otherwise escape it to text.</summary>
    /// <remarks>
    /// <c>SanitizeHtml</c> is on the <c>IPluginSite</c> accessor itself. A host that doesn't have it would
    /// throw out of every place that renders a document, so the attempt-then-degrade try/catch below is
    /// the backstop.
    /// </remarks>
    public static string Sanitize(IPluginContext ctx, string html)
    {
        // The fallback escapes all markup, so "<b>x</b>" renders as the literal text
        // "&lt;b&gt;x&lt;/b&gt;" rather than bold.
        try { return SanitizeOn(ctx.Site, html); }
        catch (MissingMethodException) { return WebUtility.HtmlEncode(html); }
    }

    /// <summary>
    /// Non-inlined so a missing SanitizeHtml throws at this call, where Sanitize's catch can answer
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string SanitizeOn(IPluginSite site, string html) => site.SanitizeHtml(html);
}
