/*
 * Caches page lists per locale and version for the life of one batch object. TreeAsync loads a
 * list on first use and builds a new tree from it on each call, and Saved swaps an edited page
 * into a list already loaded.
 */
namespace NorreRo.Plugin.Docs;

/// <summary>
/// One navigation statement builds the rows of several site versions at
/// once; the tree of each is then taken from the rows already loaded here
/// instead of from a query per site.
/// </summary>
internal sealed class DocsBatch
{
    private readonly Dictionary<(string locale, string version), List<DocPage>> _pages = [];

    public async Task<DocTree> TreeAsync(DocsStore store, string locale, string version, CancellationToken ct)
    {
        if (!_pages.TryGetValue((locale, version), out var list))
            _pages[(locale, version)] = list = (await store.PagesOfAsync(locale, version, ct)).ToList();
        return DocTree.Build(list);
    }

    /// Replaces the loaded copy of a saved page, so trees built later in the
    /// same batch show the edit.
    public void Saved(DocPage p)
    {
        if (!_pages.TryGetValue((p.Locale, p.Version), out var list)) return;
        list.RemoveAll(x => x.Id == p.Id);
        list.Add(p);
    }
}
