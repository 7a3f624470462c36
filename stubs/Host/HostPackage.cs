/*
 * Stand-in for the host package's API that the add-on builds on: powertool tiles, the content
 * picker's search provider, UI string contributors, the feature permission checker, the host's menu
 * provider type and the CMS Doctor check types. No registry here serves the host package;
 * StandInHost.cs calls these parts the way the host package does.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models;

namespace BeldaVan.Optimizely.EditorPowerTools.Abstractions
{
    public interface IPowertoolDescriptor
    {
        string Id { get; }
        /// <summary>Localization key.</summary>
        string Title { get; }
        /// <summary>Localization key.</summary>
        string Description { get; }
        string Url { get; }
        string IconSvgPath { get; }
        string Group { get; }
        int SortIndex { get; }
        Func<HttpContext, bool> AvailabilityCheck { get; }
    }

    public sealed class PowertoolDescriptor : IPowertoolDescriptor
    {
        public string Id { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
        public string IconSvgPath { get; init; } = string.Empty;
        public string Group { get; init; } = string.Empty;
        public int SortIndex { get; init; }
        public Func<HttpContext, bool> AvailabilityCheck { get; init; } = _ => true;
    }

    public sealed class ContentSearchHit
    {
        public int ContentId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string TypeName { get; init; } = string.Empty;
        public bool HasChildren { get; init; }
    }

    /// <summary>The content picker's search.</summary>
    public interface IContentSearchProvider
    {
        IEnumerable<ContentSearchHit> Search(string query, ContentReference root, int maxResults);
    }
}

namespace BeldaVan.Optimizely.EditorPowerTools.Localization
{
    /// <summary>Adds UI strings, read from "/editorpowertools/ui/{Section}/{key}", to the tool pages.</summary>
    public interface IUiStringsContributor
    {
        string Section { get; }

        IEnumerable<string> Keys { get; }
    }
}

namespace BeldaVan.Optimizely.EditorPowerTools.Permissions
{
    public class FeatureAccessChecker
    {
        /// <summary>The stand-in grants every permission to an authenticated user.</summary>
        public virtual bool HasPermission(HttpContext? context, PermissionType permissionType) =>
            context?.User?.Identity?.IsAuthenticated == true;
    }
}

namespace BeldaVan.Optimizely.EditorPowerTools.Menu
{
    /// <summary>The host package's menu provider; its module holds the tools' overview.</summary>
    public class EditorPowertoolsMenuProvider;
}

namespace BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models
{
    public enum DoctorCheckStatus
    {
        Ok,
        Warning,
        Fault,
    }

    public sealed record DoctorCheckResult(DoctorCheckStatus Status, string Message, string? Details);

    public interface IDoctorCheck
    {
        string Name { get; }
        string Description { get; }
        string Group { get; }
        int SortOrder { get; }
        string[] Tags { get; }

        DoctorCheckResult PerformCheck();
    }
}

namespace BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor
{
    public abstract class DoctorCheckBase : IDoctorCheck
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string Group { get; }
        public virtual int SortOrder => 0;
        public virtual string[] Tags => [];

        public abstract DoctorCheckResult PerformCheck();

        protected static DoctorCheckResult Ok(string message, string? details) => new(DoctorCheckStatus.Ok, message, details);

        protected static DoctorCheckResult Warning(string message, string? details) => new(DoctorCheckStatus.Warning, message, details);

        protected static DoctorCheckResult Fault(string message, string? details) => new(DoctorCheckStatus.Fault, message, details);

        /// <summary>The localized text of the key, else the fallback.</summary>
        protected static string L(string key, string fallback) =>
            ServiceLocator.Current.GetInstance<LocalizationService>().GetStringByCulture(key, fallback, CultureInfo.CurrentUICulture);
    }
}
