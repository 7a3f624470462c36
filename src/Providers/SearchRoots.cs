/*
 * Parses root references from the query, turns them into content GUIDs for the index filter, and
 * checks whether loaded content lies under a root. Versions are stripped throughout, so any
 * version of a root matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

/// <summary>Parses search roots and trims results to their subtrees.</summary>
internal static class SearchRoots
{
    public static IReadOnlySet<ContentReference> Parse(IEnumerable<string>? roots)
    {
        var result = new HashSet<ContentReference>();
        if (roots == null) return result;

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            // Blank, unparsable and empty references are skipped without error.
            if (!ContentReference.TryParse(root, out var reference) || ContentReference.IsNullOrEmpty(reference)) continue;

            result.Add(reference.ToReferenceWithoutVersion());
        }
        return result;
    }

    public static bool Contains(IContent content, IReadOnlySet<ContentReference> roots, IContentLoader loader)
    {
        // An empty root set means no restriction.
        if (roots.Count == 0) return true;
        if (roots.Contains(content.ContentLink.ToReferenceWithoutVersion())) return true;
        // Content matches when it is a root itself or when any of its ancestors is a root.
        return loader.GetAncestors(content.ContentLink).Any(a => roots.Contains(a.ContentLink.ToReferenceWithoutVersion()));
    }

    public static IReadOnlyList<Guid> ToGuids(IReadOnlySet<ContentReference> roots, IContentLoader loader)
    {
        var result = new List<Guid>();
        foreach (var root in roots)
        {
            // Roots that cannot be loaded, or that have an empty GUID, are left out. The GUID list
            // can therefore be shorter than the root set.
            if (!loader.TryGet(root, out IContent? content) || content == null) continue;

            if (content.ContentGuid != Guid.Empty) result.Add(content.ContentGuid);
        }
        return result;
    }
}
