namespace NorreRo.Plugin.Docs;

internal sealed partial class DocsStore
{
    /// <summary>Top-level slugs the portal keeps for itself.</summary>
    public static readonly string[] ReservedSlugs = ["v", "suche", "search"];
}
