/*
 * Holds the dependencies shared by the slices that work from page versions: the version
 * repository, a content loader, the PowerSlice options section and a clock. Subclasses pass these
 * to SliceVersionHelper and measure their date windows against Now, which every one of them reads
 * from the same injected clock.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

/// <summary>
/// Shared plumbing for power slices that read page versions from <see cref="IContentVersionRepository"/>
/// (MyContent, RecentlyChanged, Drafts, AwaitingApproval, StaleContent).
/// </summary>
public abstract class VersionBackedSlice : PowerSliceBase
{
    protected VersionBackedSlice(
        IContentRepository contentRepository,
        IContentQueryHelper queryHelper,
        GraphFeatureAccessChecker access,
        IHttpContextAccessor http,
        LocalizationService localization,
        IContentVersionRepository versions,
        IContentLoader loader,
        IOptions<EditorPowertoolsGraphOptions> options,
        TimeProvider time)
        : base(contentRepository, queryHelper, access, http, localization)
    {
        this.Versions = versions;
        this.Loader = loader;
        // Only the PowerSlice section is kept, and it is read once here, so this instance keeps
        // the values it had when it was built.
        this.Options = options.Value.PowerSlice;
        this.Time = time;
    }

    protected IContentVersionRepository Versions { get; }

    protected IContentLoader Loader { get; }

    protected PowerSliceOptions Options { get; }

    /// <summary>
    /// Now is taken from this clock, so a fixed TimeProvider makes every cut-off repeatable.
    /// GetLocalNow().DateTime drops the offset and has Kind Unspecified, so comparisons with saved
    /// times go by ticks alone.
    /// </summary>
    protected TimeProvider Time { get; }

    /// <summary>Server-local "now".</summary>
    protected DateTime Now => this.Time.GetLocalNow().DateTime;
}
