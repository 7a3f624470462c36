/*
 * Turns a loaded content item into an editor search result. The title combines the name, type and
 * draft label. The edit link carries the branch language. Metadata holds the content IDs, the type
 * identifier, the branch and whether the branch differs from the requested language. The type
 * lookup, edit URL and type identifier are virtual.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

public class SearchResultFactory
{
    /// <summary>
    /// Localization path for the draft label. "Unpublished draft" is the fallback text.
    /// </summary>
    private const string DraftKey = "/editorpowertools/graph/search/unpublisheddraft";

    private readonly IContentTypeRepository _types;
    private readonly UIDescriptorRegistry _descriptors;
    private readonly LocalizationService _loc;

    public SearchResultFactory(IContentTypeRepository types, UIDescriptorRegistry descriptors, LocalizationService loc)
    {
        _types = types;
        _descriptors = descriptors;
        _loc = loc;
    }

    public virtual SearchResult Create(IContent content, bool isDraft, string? requestedLanguage, string? iconCssClass)
    {
        // The branch is empty for content that is not ILocalizable. An empty branch leaves the URL
        // unchanged and the untranslated flag false.
        var branch = (content as ILocalizable)?.Language?.Name ?? string.Empty;

        var detailParts = new List<string>();
        var typeName = ResolveTypeName(content);
        if (!string.IsNullOrWhiteSpace(typeName)) detailParts.Add(typeName!);
        if (isDraft) detailParts.Add(_loc.GetStringByCulture(DraftKey, "Unpublished draft", CultureInfo.CurrentUICulture));

        // For example, "Article page · Unpublished draft", or only the type name for published
        // content.
        var detail = string.Join(" · ", detailParts);
        var title = BuildTitle(content.Name, detail);

        var result = new SearchResult(
            AppendLanguage(ResolveEditUrl(content), branch),
            title, detail)
        {
            IconCssClass = iconCssClass,
            Language = (content as ILocalizable)?.Language?.NativeName ?? branch,
        };

        // A result is untranslated only when both languages are known and differ, ignoring case.
        // For example, a request for "sv" and branch "en" gives true.
        var untranslated = !string.IsNullOrEmpty(requestedLanguage)
            && !string.IsNullOrEmpty(branch)
            && !branch.Equals(requestedLanguage, StringComparison.OrdinalIgnoreCase);

        result.Metadata["Id"] = content.ContentLink.ToString();
        result.Metadata["ParentId"] = content.ParentLink?.ToString() ?? string.Empty;
        result.Metadata["IsOnCurrentHost"] = "true";
        result.Metadata["TypeId"] = content.ContentTypeID.ToString();
        // Resolved through the UIDescriptorRegistry.
        result.Metadata["TypeIdentifier"] = ResolveTypeIdentifier(content) ?? string.Empty;
        result.Metadata["ThumbnailUrl"] = string.Empty;
        result.Metadata["LanguageBranch"] = branch;
        result.Metadata["IsUntranslatedContent"] = untranslated ? "true" : "false";
        return result;
    }

    /// <summary>
    /// The UI descriptor type identifier of the content (<c>cms/page</c>, <c>cms/image</c>, ...).
    /// </summary>
    protected virtual string? ResolveTypeIdentifier(IContent content)
        => EPiServer.Cms.Shell.IContentExtensions.GetTypeIdentifier(content, _descriptors);

    protected virtual string ResolveEditUrl(IContent content)
    {
        return PageEditing.GetEditUrl(content.ContentLink);
    }

    private string? ResolveTypeName(IContent content)
    {
        try
        {
            var type = _types.Load(content.ContentTypeID);
            // Takes the first non-blank of the localized name, the display name and the code name.
            return new[] { type?.LocalizedName, type?.DisplayName, type?.Name }
                .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
        }
        catch
        {
            return null;
        }
    }

    internal static string BuildTitle(string? name, string? detail)
    {
        // The whole title is HTML-encoded, so markup in a content name shows as text. For example,
        // "Home" and "Page" give "Home  —  Page".
        var raw = string.IsNullOrWhiteSpace(detail) ? (name ?? string.Empty) : name + "  —  " + detail;
        return HttpUtility.HtmlEncode(raw);
    }

    internal static string AppendLanguage(string editUrl, string? branch)
    {
        if (string.IsNullOrEmpty(branch)) return editUrl;
        // The language query goes before any fragment. For example, "/edit#c=5" with "en" gives
        // "/edit?language=en#c=5".
        var fragmentIndex = editUrl.IndexOf('#');
        return fragmentIndex < 0
            ? editUrl + "?language=" + branch
            : editUrl.Substring(0, fragmentIndex) + "?language=" + branch + editUrl.Substring(fragmentIndex);
    }
}
