/*
 * Stand-in for the CMS's content store: a plain in-memory CMS read from a JSON file (the
 * "StandIn:Content" setting) or built in code. It holds content types, content versions, which
 * content references which, and the site, and answers the content loader, repository, version
 * repository and content type repository from them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;

namespace EPiServer.StandIn;

public sealed record StandInSite(int Root, int Start, int GlobalAssets, int SiteAssets, string MasterLanguage);

public sealed record StandInType(int Id, string Name, ContentTypeBase Base, string? DisplayName = null);

public sealed record StandInVersion(
    int Id, int WorkId, Guid Guid, int Type, int Parent, string Language, string Name, VersionStatus Status,
    DateTime Saved, string ChangedBy = "", bool Deleted = false, string[]? ReadRoles = null, string Text = "");

public sealed record StandInReference(int From, int To);

/// <summary>The JSON file's shape.</summary>
public sealed record StandInContent(StandInSite Site, StandInType[] Types, StandInVersion[] Versions, StandInReference[]? References = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public static StandInContent Load(string path) =>
        JsonSerializer.Deserialize<StandInContent>(File.ReadAllText(path), JsonOptions) ?? throw new InvalidDataException("Empty content file: " + path);
}

public sealed class InMemoryCms : IContentRepository, IContentVersionRepository, IContentTypeRepository
{
    private readonly StandInContent _data;
    private readonly Dictionary<int, ContentType> _types;
    /// <summary>Every version as loaded content, keyed by content id.</summary>
    private readonly Dictionary<int, List<ContentBase>> _items;

    public InMemoryCms(StandInContent data)
    {
        _data = data;
        _types = data.Types.ToDictionary(t => t.Id, t => new ContentType { ID = t.Id, Name = t.Name, Base = t.Base, DisplayName = t.DisplayName });
        _items = data.Versions.GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.Select(ToContent).ToList());
        // Building an InMemoryCms replaces the process-wide SiteDefinition.Current, so every
        // request sees this one site; in the CMS, the current site is resolved from each request's
        // host instead.
        SiteDefinition.Current = new SiteDefinition
        {
            RootPage = new ContentReference(data.Site.Root),
            StartPage = new ContentReference(data.Site.Start),
            GlobalAssetsRoot = new ContentReference(data.Site.GlobalAssets),
            SiteAssetsRoot = new ContentReference(data.Site.SiteAssets),
            MasterLanguage = CultureInfo.GetCultureInfo(data.Site.MasterLanguage),
        };
    }

    private ContentBase ToContent(StandInVersion v)
    {
        ContentBase content = (_types.TryGetValue(v.Type, out var type) ? type.Base : ContentTypeBase.Undefined) switch
        {
            ContentTypeBase.Page => new PageData(),
            ContentTypeBase.Block => new BlockData(),
            ContentTypeBase.Media => new MediaData(),
            _ => new ContentFolder(),
        };
        content.ContentLink = new ContentReference(v.Id, v.WorkId);
        content.ParentLink = new ContentReference(v.Parent);
        content.ContentGuid = v.Guid;
        content.Name = v.Name;
        content.ContentTypeID = v.Type;
        content.Language = CultureInfo.GetCultureInfo(v.Language);
        content.ChangedBy = v.ChangedBy;
        content.Saved = DateTime.SpecifyKind(v.Saved, DateTimeKind.Utc);
        content.Status = v.Status;
        content.IsDeleted = v.Deleted;
        content.ReadRoles = v.ReadRoles ?? [];
        content.Text = v.Text;
        return content;
    }

    // --- IContentLoader / IContentRepository ---------------------------------

    public bool TryGet<T>(ContentReference contentLink, [NotNullWhen(true)] out T? content) where T : class, IContent =>
        (content = Resolve(contentLink, null) as T) is not null;

    public bool TryGet<T>(ContentReference contentLink, LanguageSelector selector, [NotNullWhen(true)] out T? content) where T : class, IContent =>
        (content = Resolve(contentLink, selector.LanguageBranch) as T) is not null;

    public bool TryGet<T>(Guid contentGuid, [NotNullWhen(true)] out T? content) where T : class, IContent
    {
        var id = _data.Versions.FirstOrDefault(v => v.Guid == contentGuid)?.Id;
        content = id is null ? null : Resolve(new ContentReference(id.Value), null) as T;
        return content is not null;
    }

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : class, IContent =>
        _items.Keys.Select(id => Resolve(new ContentReference(id), null))
            .Where(c => c is { IsDeleted: false } && c.ParentLink.ID == contentLink.ID && c.ContentLink.ID != contentLink.ID)
            .OfType<T>()
            .ToList();

    public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
    {
        var ancestors = new List<IContent>();
        for (var current = Resolve(contentLink, null); current is not null && !ContentReference.IsNullOrEmpty(current.ParentLink);)
        {
            current = Resolve(current.ParentLink, null);
            if (current is null || ancestors.Any(a => a.ContentLink.ID == current.ContentLink.ID))
            {
                break;
            }

            ancestors.Add(current);
        }

        return ancestors;
    }

    /// <summary>
    /// In this stub, includeDescendents is ignored, so only items that refer to this exact item
    /// come back. The CMS, given true, also returns references to the item's descendants.
    /// </summary>
    public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents) =>
        (_data.References ?? []).Where(r => r.To == contentLink.ID)
            .Select(r => new ReferenceInformation(new ContentReference(r.From), new ContentReference(r.To)))
            .ToList();

    /// <summary>
    /// With a WorkID that version; without one the published version of the language asked, else of the
    /// master language, else the newest version.
    /// </summary>
    private ContentBase? Resolve(ContentReference? reference, string? language)
    {
        if (ContentReference.IsNullOrEmpty(reference) || !_items.TryGetValue(reference.ID, out var versions))
        {
            return null;
        }

        if (reference.WorkID != 0)
        {
            return versions.FirstOrDefault(v => v.ContentLink.WorkID == reference.WorkID);
        }

        var master = SiteDefinition.Current.MasterLanguage?.Name;
        return Published(versions, language ?? master) ?? Published(versions, master) ?? versions.MaxBy(v => v.Saved);
    }

    private static ContentBase? Published(List<ContentBase> versions, string? language) =>
        versions.FirstOrDefault(v => v.Status == VersionStatus.Published && string.Equals(v.Language.Name, language, StringComparison.OrdinalIgnoreCase));

    // --- IContentVersionRepository -------------------------------------------

    public IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
    {
        var matched = _items.Values.SelectMany(v => v)
            .Where(v => string.IsNullOrEmpty(filter.Name) || v.Name.Contains(filter.Name, StringComparison.OrdinalIgnoreCase))
            .Where(v => filter.Statuses is not { Count: > 0 } || filter.Statuses.Contains(v.Status))
            .Where(v => filter.Languages is not { Count: > 0 } || filter.Languages.Any(l => l.Name.Equals(v.Language.Name, StringComparison.OrdinalIgnoreCase)))
            .Where(v => string.IsNullOrEmpty(filter.ChangedBy) || v.ChangedBy.Equals(filter.ChangedBy, StringComparison.OrdinalIgnoreCase))
            .Where(v => !filter.ExcludeDeleted || !v.IsDeleted)
            .Select(v => new ContentVersion(v.ContentLink, v.Name, v.Language.Name, v.Status, v.Saved, v.ChangedBy));
        var sorted = (filter.SortDirection == VersionSortDirection.Descending ? matched.OrderByDescending(v => v.Saved) : matched.OrderBy(v => v.Saved)).ToList();
        totalCount = sorted.Count;
        return sorted.Skip(Math.Max(0, startIndex)).Take(Math.Max(0, maxRows)).ToList();
    }

    // --- IContentTypeRepository ----------------------------------------------

    public IEnumerable<ContentType> List() => _types.Values;

    public ContentType? Load(int id) => _types.GetValueOrDefault(id);

    public ContentType? Load(string name) => _types.Values.FirstOrDefault(t => t.Name == name);
}
