/*
 * Stand-in for the CMS shell's API that the add-on calls: module resource paths, UI type
 * identifiers, content queries (slices), protected modules, menu providers and editor search
 * providers. No registry here serves the CMS shell; StandInHost.cs calls these parts the way the
 * CMS UI does.
 */
using System.Collections.Specialized;
using EPiServer.Core;
using EPiServer.Security;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>"/EPiServer/{assembly name of the type}/{path}".</summary>
        public static string ToResource(Type moduleType, string path) => "/EPiServer/" + moduleType.Assembly.GetName().Name + "/" + path;

        public static string ToClientResource(Type moduleType, string path) => ToResource(moduleType, path);
    }

    public class UIDescriptorRegistry
    {
        /// <summary>The UI type identifier of a content class, e.g. "episerver.core.pagedata".</summary>
        public virtual string GetTypeIdentifier(Type type) => type.FullName!.ToLowerInvariant();
    }
}

namespace EPiServer.Cms.Shell
{
    public static class IContentExtensions
    {
        public static string GetTypeIdentifier(IContent content, EPiServer.Shell.UIDescriptorRegistry registry) => registry.GetTypeIdentifier(content.GetType());
    }
}

namespace EPiServer.Shell.ContentQuery
{
    public interface IContentQuery
    {
        string Name { get; }

        string DisplayName { get; }

        int SortOrder { get; }

        IEnumerable<IContent> ExecuteQuery(EPiServer.Cms.Shell.UI.Rest.ContentQuery.ContentQueryParameters parameters);
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.ContentQuery
{
    /// <summary>The request's values, e.g. "sort".</summary>
    public sealed class ContentQueryParameters
    {
        public NameValueCollection AllParameters { get; init; } = [];
    }

    /// <summary>Marker for the CMS's query helper; the stand-in needs none of its members.</summary>
    public interface IContentQueryHelper;

    public sealed class ContentQueryHelper : IContentQueryHelper;

    public abstract class ContentQueryBase : EPiServer.Shell.ContentQuery.IContentQuery
    {
        /// <summary>
        /// This constructor's body is empty, so the repository and query helper handed in are
        /// dropped and no derived slice can reach them through this base, whereas the CMS's base
        /// keeps them for its queries.
        /// </summary>
        protected ContentQueryBase(IContentRepository contentRepository, IContentQueryHelper queryHelper)
        {
        }

        public abstract string Name { get; }

        public abstract string DisplayName { get; }

        public virtual int SortOrder => 0;

        /// <summary>GetContent's items that the current user may read.</summary>
        public virtual IEnumerable<IContent> ExecuteQuery(ContentQueryParameters parameters) =>
            GetContent(parameters).Where(c => c.QueryDistinctAccess(AccessLevel.Read));

        protected abstract IEnumerable<IContent> GetContent(ContentQueryParameters parameters);
    }
}

namespace EPiServer.Shell.Modules
{
    public sealed class ModuleDetails
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed class ProtectedModuleOptions
    {
        public IList<ModuleDetails> Items { get; } = [];
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MenuProviderAttribute : Attribute;

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public abstract class MenuItem
    {
        protected MenuItem(string text, string path, string url)
        {
            Text = text;
            Path = path;
            Url = url;
        }

        public string Text { get; }
        public string Path { get; }
        public string Url { get; }
        public int SortIndex { get; set; }
        public Func<HttpContext, bool> IsAvailable { get; set; } = _ => true;
    }

    public class UrlMenuItem(string text, string path, string url) : MenuItem(text, path, url);
}

namespace EPiServer.Shell.Search
{
    public sealed class Query
    {
        public string? SearchQuery { get; set; }
        public int MaxResults { get; set; } = 10;
        public IEnumerable<string>? SearchRoots { get; set; }
        public bool FilterOnCulture { get; set; }
        public IDictionary<string, object>? Parameters { get; set; }
    }

    public sealed class SearchResult(string url, string title, string previewText)
    {
        public string Url { get; } = url;
        public string Title { get; } = title;
        public string PreviewText { get; } = previewText;
        public string? IconCssClass { get; set; }
        public string? Language { get; set; }
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }

    public interface ISearchProvider
    {
        string Area { get; }

        string Category { get; }

        IEnumerable<SearchResult> Search(Query query);
    }
}
