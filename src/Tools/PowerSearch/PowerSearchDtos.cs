/*
 * Immutable records carry one search response to the editor: hits, facet values grouped by type,
 * language and section, per-tab totals and the paging position. Tab values are written as enum
 * names rather than numbers by System.Text.Json's string enum converter.
 */
using System.Text.Json.Serialization;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

/// <summary>Single search hit.</summary>
public sealed record PowerSearchHitDto(
    int ContentId,
    string Name,
    string TypeName,
    string Language,
    string Breadcrumb,
    DateTime? Changed,
    string ChangedBy,
    string Status,
    bool IsDraft,
    string EditUrl);

/// <summary>Typed facet values.</summary>
public sealed record PowerSearchFacetValueDto(string Value, string Label, int Count, bool Selected);

public sealed record PowerSearchFacetsDto(
    IReadOnlyList<PowerSearchFacetValueDto> Types,
    IReadOnlyList<PowerSearchFacetValueDto> Languages,
    IReadOnlyList<PowerSearchFacetValueDto> Sections)
{
    /// <summary>
    /// One shared instance built from empty arrays, so a response without facets still holds three
    /// non-null, zero-length lists.
    /// </summary>
    public static PowerSearchFacetsDto Empty { get; } = new(
        Array.Empty<PowerSearchFacetValueDto>(),
        Array.Empty<PowerSearchFacetValueDto>(),
        Array.Empty<PowerSearchFacetValueDto>());
}

/// <summary>Per-tab total counts for the tab strip.</summary>
public sealed record PowerSearchTabCountDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] PowerSearchTab Tab,
    int Total);

/// <summary>
/// NextSkip is nullable, so a response can carry no next offset at all.
/// </summary>
public sealed record PowerSearchResponseDto(
    IReadOnlyList<PowerSearchHitDto> Hits,
    int Total,
    int? NextSkip,
    PowerSearchFacetsDto Facets,
    IReadOnlyList<PowerSearchTabCountDto> Tabs,
    string State);
