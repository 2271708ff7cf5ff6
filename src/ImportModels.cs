using System.Collections.Generic;

namespace NorreRo.Plugin.Docs
{
    /// <summary>A documentation file: its identity, metadata and markdown body.</summary>
    internal sealed record DocFile(string Entry, string Locale, string Version,
        string Path, FrontMatter Meta, string Body);

    /// <summary>The result of dry-running an import: what would happen to one file.</summary>
    internal sealed record PlanItem(DocFile File,
        string Status, string Title, IReadOnlyList<string> Changes, string? Error = null)
    {
        /// <summary>Media files this article references that are not present yet.</summary>
        public IReadOnlyList<string> NewImages { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>The contents of the export archive, in memory.</summary>
    internal sealed record ImportSet(List<DocFile> Files, Dictionary<string, byte[]> Media,
        List<string> Problems);
}
