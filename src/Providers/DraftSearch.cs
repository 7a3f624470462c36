/*
 * Looks up draft and checked-out content versions by name, so search can include unpublished work.
 * FindDrafts builds a version filter and lists versions with the most recently changed first. It
 * reduces them to one version-less reference per content item that the caller has not already
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

/// <summary>
/// Finds work-in-progress content (versions in Draft or CheckedOut status) whose name matches the search
/// phrase.
/// </summary>
public class DraftSearch
{
    /// <summary>
    /// The statuses treated as work in progress; versions in any other status are not listed.
    /// </summary>
    private static readonly VersionStatus[] DraftStatuses = [VersionStatus.Draft, VersionStatus.CheckedOut];

    private readonly IContentVersionRepository _versions;
    private readonly ILogger<DraftSearch> _logger;

    public DraftSearch(IContentVersionRepository versions, ILogger<DraftSearch> logger)
    {
        _versions = versions ?? throw new ArgumentNullException(nameof(versions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Matching draft versions as references without version, deduped by content id, skipping ids already
    /// in the caller's result set, capped at candidateLimit distinct items. Language-scoped when given;
    /// an empty language searches every branch. Empty result on any retrieval failure: drafts are an
    /// overlay, never a reason to lose the pipeline's results.
    /// </summary>
    public virtual IReadOnlyList<ContentReference> FindDrafts(string phrase, string language, int candidateLimit, ISet<int> alreadyFound)
    {
        // A blank phrase or a non-positive limit returns an empty list before the repository is
        // touched.
        if (string.IsNullOrWhiteSpace(phrase) || candidateLimit <= 0)
        {
            return [];
        }

        var filter = new VersionFilter
        {
            Name = phrase,
            Statuses = DraftStatuses,
            ProviderName = string.Empty,
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Changed,
            SortDirection = VersionSortDirection.Descending
        };

        try
        {
            if (!string.IsNullOrWhiteSpace(language))
            {
                // Inside the try, so an unknown culture name ends in the logged empty result
                // instead of escaping the method.
                filter.Languages = [CultureInfo.GetCultureInfo(language)];
            }

            // Over-fetches four times the limit because repeated versions of one item and ids in
            // alreadyFound are skipped. With candidateLimit 10, up to 40 versions are read to
            // collect at most 10 items.
            var versions = _versions.List(filter, 0, candidateLimit * 4, out _);
            var result = new List<ContentReference>();
            var seen = new HashSet<int>();
            foreach (var version in versions)
            {
                var id = version.ContentLink.ID;
                // Sorting by Changed descending means the first version seen for an id is its
                // newest, and later versions of that id are skipped through seen.
                if (alreadyFound.Contains(id) || !seen.Add(id))
                {
                    continue;
                }

                // The reference drops the version part, so it points at the content item rather
                // than at this draft version.
                result.Add(version.ContentLink.ToReferenceWithoutVersion());
                if (result.Count >= candidateLimit)
                {
                    break;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Draft search failed.");
            return [];
        }
    }
}
