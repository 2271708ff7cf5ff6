/*
 * Manages the version catalogue and keeps page rows consistent with it when versions are added,
 * made default or deleted. AddVersionAsync inserts the catalogue row, then either adopts
 * unversioned pages or clones another version through CopyVersionAsync, and then settles the
 * default flag. Every public write ends with TouchAsync, so cached trees rebuild.
 */
namespace NorreRo.Plugin.Docs;

internal sealed partial class DocsStore
{
    /// Returns an error message, or null. The first version becomes the
    /// default on its own and adopts the pages that have no version yet;
    /// otherwise copyFrom, when it names an existing version, clones that
    /// version's pages so a release starts from the previous one's content
    /// instead of an empty tree.
    public async Task<string?> AddVersionAsync(string name, string label, string copyFrom,
        bool makeDefault, CancellationToken ct = default)
    {
        var existing = await VersionsAsync(ct);
        // A duplicate name is refused with the message exists, and nothing is written.
        if (existing.Any(v => v.Name == name)) return "exists";

        var first = existing.Count == 0;
        // Sort continues in steps of 10 after the highest existing value, so a catalogue at 10 and
        // 20 gives the new version 30.
        await Versions.InsertAsync(new Dictionary<string, object?>
        {
            ["name"] = name,
            ["label"] = label,
            ["sort"] = existing.Count == 0 ? 10L : existing.Max(v => v.Sort) + 10,
            ["is_default"] = first || makeDefault
        }, ct);

        // A tree that exists only in a version nothing knows about would be
        // unreachable from the UI: there would be no switcher and no link
        // into it. So the first one adopts what is there.
        if (first)
        {
            // Adoption happens only for the first version; later versions never pick up rows whose
            // version is empty.
            await Pages.UpdateWhereAsync(DataQuery.Everything.Eq("version", ""),
                new Dictionary<string, object?> { ["version"] = name }, ct);
        }
        else if (existing.Any(v => v.Name == copyFrom))
        {
            await CopyVersionAsync(copyFrom, name, ct);
        }

        // The first version is already stored as the default. SetDefaultAsync clears the flag on
        // every other row, so it is only needed when earlier versions exist.
        if (makeDefault && !first) await SetDefaultAsync(name, ct);
        await TouchAsync(ct);
        return null;
    }

    private async Task CopyVersionAsync(string from, string to, CancellationToken ct)
    {
        var rows = await Pages.QueryAsync(DataQuery.Everything.Eq("version", from), ct);
        var pages = rows.Select(From).ToList();
        var newIds = new Dictionary<long, long>();
        // groups maps a source group key to its new key across all locales. Translations that were
        // linked in the source therefore stay linked to each other in the copy.
        var groups = new Dictionary<string, string>();

        // One tree per locale, each built from its own pages.
        foreach (var locale in pages.Select(p => p.Locale).Distinct())
        {
            // Parents first, so the new parent id already exists. A missing
            // parent simply detaches that part rather than failing the copy.
            var tree = DocTree.Build(pages.Where(p => p.Locale == locale));
            foreach (var node in tree.Flat)
            {
                var p = node.Page;
                // Never the source's key: the pages of one group share a
                // fresh key of their own in the copy.
                var group = p.GroupKey.Length == 0 ? ""
                    : groups.TryGetValue(p.GroupKey, out var g) ? g
                    : groups[p.GroupKey] = Guid.NewGuid().ToString("N")[..12];
                // newIds records each copy's id so children inserted later can point at their
                // copied parent. The revision bump for the whole copy is left to AddVersionAsync.
                newIds[p.Id] = await Pages.InsertAsync(Values(p with
                {
                    Id = 0, Version = to,
                    ParentId = p.ParentId != 0 && newIds.TryGetValue(p.ParentId, out var np) ? np : 0,
                    GroupKey = group,
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
                }), ct);
            }
        }
    }

    public async Task SetDefaultAsync(string name, CancellationToken ct = default)
    {
        var all = await VersionsAsync(ct);
        if (!all.Any(v => v.Name == name)) return;
        // Every row is rewritten, so exactly one version is flagged afterwards; an unknown name
        // returns before any write.
        foreach (var v in all)
            await Versions.UpdateAsync(v.Id, new Dictionary<string, object?> { ["is_default"] = v.Name == name }, ct);
        await TouchAsync(ct);
    }

    /// <summary>
    /// Deletes a version with all its pages; the last version stays. When the
    /// default goes, the next remaining version takes over.
    /// </summary>
    public async Task<bool> DeleteVersionAsync(string name, CancellationToken ct = default)
    {
        var all = await VersionsAsync(ct);
        var v = all.FirstOrDefault(x => x.Name == name);
        if (v is null || all.Count < 2) return false;

        // Pages are deleted before the catalogue row. The new default is the first remaining
        // version in VersionsAsync order, which is the lowest sort.
        await Pages.DeleteWhereAsync(DataQuery.Everything.Eq("version", name), ct);
        await Versions.DeleteAsync(v.Id, ct);
        if (v.IsDefault) await SetDefaultAsync(all.First(x => x.Name != name).Name, ct);
        await TouchAsync(ct);
        return true;
    }

    /// <summary>
    /// Lowercase ASCII letters and digits, dot, dash, underscore; trimmed of
    /// separators at both ends and at most 30 long.
    /// </summary>
    public static string CleanVersionName(string name)
    {
        // For example, " V1.2-Beta! " becomes v1.2-beta: it is trimmed, lowercased and the
        // exclamation mark is dropped. Null becomes empty.
        var s = new string((name ?? "").Trim().ToLowerInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray()).Trim('.', '-', '_');
        return (s.Length > 30 ? s[..30] : s).TrimEnd('.', '-', '_');
    }
}
