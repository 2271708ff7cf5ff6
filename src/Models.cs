/*
 * Holds documentation pages and versions, and turns a flat page list into a sorted forest.
 * DocTree.Build first works out a corrected parent id for each page and groups pages by it. It
 * then walks down from the top level, making a DocNode for each page that links to its parent and
 * collects its children, and records every node in depth-first order. Lookups use that flat list
 * by id, or go level by level through the children by slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorreRo.Plugin.Docs;

/// <summary>
/// A documentation page. Each page is placed in the hierarchy by the
/// <see cref="ParentId"/> it carries.
/// </summary>
internal sealed record DocPage
{
    public long     Id        { get; init; }
    /// <summary>
    /// Build uses 0 as the top-level key, and also maps a page that points to itself or to an
    /// unknown id onto that key.
    /// </summary>
    public long     ParentId  { get; init; }                     // 0 = root
    public string   Slug      { get; init; } = "";
    public string   Title     { get; init; } = "";
    public string   Locale    { get; init; } = "";
    public string   Version   { get; init; } = "";
    public string   Format    { get; init; } = "md";
    public string   Body      { get; init; } = "";
    public string   Summary   { get; init; } = "";
    public string   Icon      { get; init; } = "";
    public long     Sort      { get; init; }
    public bool     Published { get; init; } = true;
    public string   GroupKey  { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string?  UpdatedBy { get; init; }
}

internal sealed record DocVersion(long Id, string Name, string Label, long Sort, bool IsDefault)
{
    /// <summary>
    /// Falls back to Name when Label is null, empty or whitespace.
    /// </summary>
    public string Shown => string.IsNullOrWhiteSpace(Label) ? Name : Label;
}

/// <summary>
/// One node of the page tree, built from the flat page list.
/// </summary>
internal sealed class DocNode
{
    public required DocPage Page { get; init; }
    public DocNode? Parent { get; init; }
    public int      Depth  { get; init; }
    public List<DocNode> Children { get; } = new();

    /// <summary>
    /// Rebuilt recursively on every read, so a page with slug "b" under a page with slug "a" gives
    /// "a/b".
    /// </summary>
    public string Path => Parent is null ? Page.Slug : Parent.Path + "/" + Page.Slug;

    /// <summary>Every ancestor, nearest first.</summary>
    public IEnumerable<DocNode> Ancestors()
    {
        for (var p = Parent; p is not null; p = p.Parent) yield return p;
    }
}

/// <summary>
/// A page set organised as a forest. A page whose parent reference dangles is
/// hung off the root, so it is never orphaned.
/// </summary>
internal sealed class DocTree
{
    public required IReadOnlyList<DocNode> Roots { get; init; }
    public required IReadOnlyList<DocNode> Flat  { get; init; }        // depth-first, for lists & search

    public long Revision { get; internal set; }

    /// <summary>
    /// Scans Flat in order, so the time grows with the number of pages, and the first match in
    /// depth-first order is returned.
    /// </summary>
    public DocNode? Find(long id) => Flat.FirstOrDefault(n => n.Page.Id == id);

    /// <summary>Node at a path of slugs, e.g. ["guide","quick-install"].</summary>
    public DocNode? ByPath(IReadOnlyList<string> slugs)
    {
        IReadOnlyList<DocNode> level = Roots;
        DocNode? node = null;
        foreach (var s in slugs)
        {
            // Slugs are compared ordinally, ignoring case, and only against the current level's
            // children, so each slug narrows the next step; an empty slug list returns null.
            node = level.FirstOrDefault(n => string.Equals(n.Page.Slug, s, StringComparison.OrdinalIgnoreCase));
            if (node is null) return null;
            level = node.Children;
        }
        return node;
    }

    /// <summary>
    /// Parents are reconciled once the complete page set is known:
    /// a page whose <see cref="DocPage.ParentId"/> points at a row that doesn't
    /// exist is surfaced at the root rather than disappearing, and a self-reference
    /// can't make a subtree unreachable. Each page is visited only once, so a cycle
    /// can never hang the build.
    /// </summary>
    public static DocTree Build(IEnumerable<DocPage> pages)
    {
        var list = pages.ToList();
        var ids  = list.Select(p => p.Id).ToHashSet();

        // For example, a page with Id 7 and ParentId 7, or one with ParentId 99 when no page 99
        // exists, gets key 0 and lands at the top level.
        long ParentOf(DocPage p) => p.ParentId != p.Id && ids.Contains(p.ParentId) ? p.ParentId : 0;

        // Siblings are ordered by Sort, then by Title ignoring case under the current culture.
        var byParent = list.GroupBy(ParentOf)
                           .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Sort)
                                                           .ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)
                                                           .ToList());

        var visited = new HashSet<long>();
        var flat    = new List<DocNode>();

        List<DocNode> Descend(long parent, DocNode? parentNode, int depth)
        {
            var nodes = new List<DocNode>();
            if (!byParent.TryGetValue(parent, out var kids)) return nodes;
            foreach (var p in kids)
            {
                // Skips any id that is already placed, so a page id that appears twice becomes
                // only one node.
                if (!visited.Add(p.Id)) continue;
                var n = new DocNode { Page = p, Parent = parentNode, Depth = depth };
                // Adding the node before descending gives Flat its pre-order, with each parent
                // ahead of all its descendants.
                flat.Add(n);
                n.Children.AddRange(Descend(p.Id, n, depth + 1));
                nodes.Add(n);
            }
            return nodes;
        }

        // Top-level subtrees are built fully here, before any leftover pages are appended.
        var roots = Descend(0, null, 0);
        // Anything left over is not reachable from the root.
        foreach (var p in list.Where(p => !visited.Contains(p.Id)).OrderBy(p => p.Sort))
        {
            visited.Add(p.Id);
            // Pages whose valid parents form a loop, such as page 1 under page 2 and page 2 under
            // page 1, are never reached from key 0. Each such page becomes a separate childless
            // node at depth 0, ordered by Sort alone and placed after all other roots and after
            // all of Flat.
            var n = new DocNode { Page = p, Depth = 0 };
            flat.Add(n);
            roots.Add(n);
        }
        return new DocTree { Roots = roots, Flat = flat };
    }
}

/// <summary>A rendered page: its HTML and the headings of its table of contents.</summary>
public sealed record RenderedDoc(string Html, IReadOnlyList<TocEntry> Toc);

/// <summary>One heading of a rendered page: its level, anchor id and text.</summary>
public sealed record TocEntry(int Level, string Id, string Text);
