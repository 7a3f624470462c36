/*
 * Stand-in for the CMS's core content API (EPiServer.Core), which no registry here serves: content
 * references, the content interfaces and classes, language selectors and the version repository's
 * types. Written from what the add-on calls; the in-memory CMS in InMemoryCms.cs fills them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace EPiServer.Core;

/// <summary>Points at a content item ("5") or at one version of it ("5_12").</summary>
public sealed class ContentReference : IEquatable<ContentReference>
{
    public ContentReference(int id, int workId = 0)
    {
        ID = id;
        WorkID = workId;
    }

    public int ID { get; }

    public int WorkID { get; }

    public static ContentReference EmptyReference { get; } = new(0);

    /// <summary>The site's root page.</summary>
    public static ContentReference RootPage => EPiServer.Web.SiteDefinition.Current.RootPage;

    public static bool IsNullOrEmpty([NotNullWhen(false)] ContentReference? reference) => reference is null || reference.ID == 0;

    public static bool TryParse(string? text, [NotNullWhen(true)] out ContentReference? reference)
    {
        reference = null;
        var parts = (text ?? string.Empty).Trim().Split('_');
        if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            return false;
        }

        var workId = 0;
        if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId))
        {
            return false;
        }

        reference = new ContentReference(id, workId);
        return true;
    }

    public bool CompareToIgnoreWorkID(ContentReference? other) => other is not null && other.ID == ID;

    public bool Equals(ContentReference? other) => other is not null && other.ID == ID && other.WorkID == WorkID;

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, WorkID);

    public override string ToString() => WorkID == 0 ? ID.ToString(CultureInfo.InvariantCulture) : $"{ID}_{WorkID}";
}

public static class ContentReferenceExtensions
{
    public static ContentReference ToReferenceWithoutVersion(this ContentReference reference) =>
        reference.WorkID == 0 ? reference : new ContentReference(reference.ID);
}

public interface IContent
{
    ContentReference ContentLink { get; }
    ContentReference ParentLink { get; }
    Guid ContentGuid { get; }
    string Name { get; }
    int ContentTypeID { get; }
}

public interface ILocalizable
{
    CultureInfo Language { get; }
}

public interface IChangeTrackable
{
    DateTime Changed { get; }
    string ChangedBy { get; }
    DateTime Saved { get; }
}

public interface IVersionable
{
    VersionStatus Status { get; }
}

/// <summary>One loaded content version, as the in-memory CMS holds it.</summary>
public abstract class ContentBase : IContent, ILocalizable, IChangeTrackable, IVersionable
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ContentTypeID { get; set; }
    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    public DateTime Changed => Saved;
    public string ChangedBy { get; set; } = string.Empty;
    /// <summary>Save time in UTC.</summary>
    public DateTime Saved { get; set; }
    public VersionStatus Status { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>Roles that may read the item; empty means everyone.</summary>
    public IReadOnlyList<string> ReadRoles { get; set; } = [];
    /// <summary>Body text, searched as full text.</summary>
    public string Text { get; set; } = string.Empty;
}

public class PageData : ContentBase;

public class BlockData : ContentBase;

public class MediaData : ContentBase;

public class ContentFolder : ContentBase;

public enum VersionStatus
{
    NotCreated,
    Rejected,
    Draft,
    CheckedOut,
    CheckedIn,
    AwaitingApproval,
    Published,
    PreviouslyPublished,
}

/// <summary>Asks for one language branch; an unknown culture name is rejected.</summary>
public sealed class LanguageSelector
{
    public LanguageSelector(string languageBranch)
    {
        if (string.IsNullOrWhiteSpace(languageBranch) || !CultureInfo.GetCultures(CultureTypes.AllCultures).Any(c => c.Name.Equals(languageBranch, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Unknown culture: " + languageBranch, nameof(languageBranch));
        }

        LanguageBranch = CultureInfo.GetCultureInfo(languageBranch).Name;
    }

    public string LanguageBranch { get; }
}

public sealed record ContentVersion(ContentReference ContentLink, string Name, string LanguageBranch, VersionStatus Status, DateTime Saved, string SavedBy);

public enum VersionSortColumn
{
    Changed,
}

public enum VersionSortDirection
{
    Ascending,
    Descending,
}

public sealed class VersionFilter
{
    /// <summary>Part of the name, ignoring case.</summary>
    public string? Name { get; set; }
    public IList<VersionStatus>? Statuses { get; set; }
    public IList<CultureInfo>? Languages { get; set; }
    public string? ChangedBy { get; set; }
    public string? ProviderName { get; set; }
    public bool ExcludeDeleted { get; set; }
    public VersionSortColumn SortColumn { get; set; }
    public VersionSortDirection SortDirection { get; set; }
}

public interface IContentVersionRepository
{
    IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);
}

/// <summary>One content item that refers to another.</summary>
public sealed record ReferenceInformation(ContentReference OwnerID, ContentReference ReferencedID);
