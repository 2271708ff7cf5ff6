/*
 * Declares the docs section's settings page and reads back the title and intro with fallbacks to
 * translated defaults. The key constants are shared by Declare and the readers, so they have to
 * stay in step.
 */
namespace NorreRo.Plugin.Docs;

/// <summary>The Docs settings page.</summary>
static class DocsSettings
{
    /// <summary>
    /// Storage keys passed to both the settings builder and ctx.Settings.Get; renaming one orphans
    /// values already saved.
    /// </summary>
    public const string Title = "title";
    public const string Intro = "intro";
    public const string Toc = "toc";
    public const string PrevNext = "prevNext";
    public const string LastUpdated = "lastUpdated";
    public const string HomeLayout = "homeLayout";
    public const string Indexing = "indexing";
    public const string CustomCss = "customCss";

    public static void Declare(ISettingsBuilder s)
    {
        s.Add(new SettingSpec(Title, "docs.set.title", SettingKind.Text)
        { Help = "docs.set.titleHelp", Group = "docs.set.groupLook" });
        s.TextArea(Intro, "docs.set.intro", "", "docs.set.introHelp");
        // Defaults to "cards"; only "cards" and "list" are offered.
        s.Choice(HomeLayout, "docs.set.homeLayout", "cards",
            new[] { new FieldOption("cards", "docs.set.homeCards"),
            new FieldOption("list", "docs.set.homeList") }, null);
        s.Bool(Toc, "docs.set.toc", true, "docs.set.tocHelp");
        s.Bool(PrevNext, "docs.set.prevNext", true, null);
        s.Bool(LastUpdated, "docs.set.lastUpdated", true, null);
        s.Bool(Indexing, "docs.set.indexing", true, "docs.set.indexingHelp");
        s.TextArea(CustomCss, "docs.set.css", "", "docs.set.cssHelp");
    }

    /// <summary>
    /// A non-empty stored value wins and is trimmed afterwards, so "  Guide " becomes "Guide"; a
    /// null or empty value falls back to the translated default.
    /// </summary>
    public static string TitleOf(IPluginContext ctx) =>
        (ctx.Settings.Get(Title) is { Length: > 0 } t
            ? t.Trim()
            : ctx.T("docs.defaultTitle"))!;

    /// <summary>
    /// Follows the same rule as TitleOf, using the intro key and its own default text.
    /// </summary>
    public static string IntroOf(IPluginContext ctx) =>
        (ctx.Settings.Get(Intro) is { Length: > 0 } t
            ? t.Trim()
            : ctx.T("docs.defaultIntro"))!;
}
