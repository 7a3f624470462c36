/*
 * Stand-in for the CMS's service interfaces and small static helpers that the add-on calls
 * (content loading, content types, permissions and read access, edit URLs, the preferred
 * language, the service locator and the current site). No registry here serves the CMS; the
 * in-memory CMS in InMemoryCms.cs implements the interfaces.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer
{
    public interface IContentLoader
    {
        /// <summary>With a WorkID that version; without one the published version of the preferred language.</summary>
        bool TryGet<T>(ContentReference contentLink, [NotNullWhen(true)] out T? content) where T : class, IContent;

        bool TryGet<T>(ContentReference contentLink, LanguageSelector selector, [NotNullWhen(true)] out T? content) where T : class, IContent;

        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : class, IContent;

        /// <summary>Nearest first.</summary>
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        bool TryGet<T>(Guid contentGuid, [NotNullWhen(true)] out T? content) where T : class, IContent;

        IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents);
    }
}

namespace EPiServer.DataAbstraction
{
    public enum ContentTypeBase
    {
        Undefined,
        Page,
        Block,
        Media,
        Folder,
    }

    public sealed class ContentType
    {
        public int ID { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? DisplayName { get; init; }
        public string? LocalizedName => DisplayName;
        public ContentTypeBase Base { get; init; }
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();

        ContentType? Load(int id);

        ContentType? Load(string name);
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        Read = 1,
    }

    public sealed record PermissionType(string GroupName, string Name);

    public static class ContentAccessExtensions
    {
        /// <summary>True when the item has no read roles or the request's user is in one of them.</summary>
        public static bool QueryDistinctAccess(this IContent content, AccessLevel level)
        {
            if (content is not ContentBase { ReadRoles.Count: > 0 } secured)
            {
                return true;
            }

            var user = ServiceLocation.ServiceLocator.Current.GetInstance<IHttpContextAccessor>().HttpContext?.User;
            return user?.Identity?.IsAuthenticated == true && secured.ReadRoles.Any(user.IsInRole);
        }
    }
}

namespace EPiServer.DataAnnotations
{
    /// <summary>Marks a class whose static properties are permission types.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PermissionTypesAttribute : Attribute;
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => "/EPiServer/CMS/#context=epi.cms.contentdata:///" + contentLink;
    }
}

namespace EPiServer.Globalization
{
    public static class ContentLanguage
    {
        /// <summary>The site's master language.</summary>
        public static CultureInfo? PreferredCulture => Web.SiteDefinition.Current.MasterLanguage;
    }
}

namespace EPiServer.ServiceLocation
{
    /// <summary>Global access to the application's services, set when the host starts.</summary>
    public sealed class ServiceLocator
    {
        private readonly IServiceProvider _services;

        private ServiceLocator(IServiceProvider services) => _services = services;

        public static ServiceLocator Current { get; private set; } = new(new ServiceCollection().BuildServiceProvider());

        public static void SetServiceProvider(IServiceProvider services) => Current = new ServiceLocator(services);

        public T GetInstance<T>() where T : notnull => _services.GetRequiredService<T>();
    }
}

namespace EPiServer.Web
{
    public sealed class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new();

        public ContentReference RootPage { get; init; } = ContentReference.EmptyReference;
        public ContentReference StartPage { get; init; } = ContentReference.EmptyReference;
        public ContentReference GlobalAssetsRoot { get; init; } = ContentReference.EmptyReference;
        public ContentReference SiteAssetsRoot { get; init; } = ContentReference.EmptyReference;
        public CultureInfo? MasterLanguage { get; init; }
    }
}
