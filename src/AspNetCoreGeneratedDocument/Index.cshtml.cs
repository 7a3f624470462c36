/*
 * Renders the power search page inside the shared power tools layout, with a localized title, a
 * localized header, an empty mount element and a global base URL for the page script. Two sections
 * go to the layout: a link back to the overview, and the stylesheet and script for the search UI.
 * The overview link is resolved through ResourceUrl against the module of
 * EditorPowertoolsMenuProvider. The stylesheet, script and base URL are resolved against
 * EditorPowertoolsGraphMenuProvider, so they can sit under a different module root. Loc must be
 * injected before ExecuteAsync runs, because every visible string comes from it.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
            using EPiServer.Shell;
            using BeldaVan.Optimizely.EditorPowerTools.Graph.Menu;
            using BeldaVan.Optimizely.EditorPowerTools.Menu;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/PowerSearch/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_PowerSearch_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
    // The layout renders after this method has written the body, so the sections defined below
    // appear only where the layout asks for them by name.
    Layout = "/Views/Shared/_PowertoolsLayout.cshtml";
    // The title key is also used for the h1 below, so changing this key here alone leaves the
    // browser title and the heading out of step.
    ViewData["Title"] = Loc.GetString("/editorpowertools/tools/powersearch/title");

            WriteLiteral("\n");
            // The callback is stored here, not run; its markup is written only when the layout
            // renders the NavItems section.
            DefineSection("NavItems", async() => {
                WriteLiteral("\n    <a");
                BeginWriteAttribute("href", " href=\"", 346, "\"", 395, 1);
WriteAttributeValue("", 353, ResourceUrl("EditorPowertools/Overview"), 353, 42, false);
                EndWriteAttribute();
                WriteLiteral(">");
                                                                       Write(Loc.GetString("/editorpowertools/menu/overview"));
                WriteLiteral("</a>\n");
            }
            );
            WriteLiteral(@"
<div class=""ept-page-header"">
    <h1>");
   Write(Loc.GetString("/editorpowertools/tools/powersearch/title"));
            WriteLiteral("</h1>\n    <p>");
  Write(Loc.GetString("/editorpowertools/tools/powersearch/description"));
            // The mount element is left empty and the base URL is set by an inline script in the
            // body, so it exists before any script that the layout places after the body.
            WriteLiteral("</p>\n</div>\n\n<div id=\"ept-powersearch-root\"></div>\n\n<script>\n    window.EPT_GRAPH_BASE_URL = \'");
                            // Html.Raw writes the resource path without HTML encoding, straight
                            // into the single-quoted JavaScript string.
                            Write(Html.Raw(Paths.ToResource(typeof(EditorPowertoolsGraphMenuProvider), "")));
            WriteLiteral("\';\n</script>\n");
            // Also a stored callback: the stylesheet and powersearch.js load only if the layout
            // renders a section named Scripts.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    <link rel=\"stylesheet\"");
                BeginWriteAttribute("href", " href=\"", 902, "\"", 1072, 1);
WriteAttributeValue("", 909, Paths.ToClientResource(typeof(EditorPowertoolsGraphMenuProvider), "ClientResources/css/editorpowertools-graph.css"), 909, 163, false);
                EndWriteAttribute();
                WriteLiteral(" />\n    <script");
                BeginWriteAttribute("src", " src=\"", 1088, "\"", 1244, 1);
WriteAttributeValue("", 1094, Paths.ToClientResource(typeof(EditorPowertoolsGraphMenuProvider), "ClientResources/js/powersearch.js"), 1094, 150, false);
                EndWriteAttribute();
                WriteLiteral("></script>\n");
            }
            );
        }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public EPiServer.Framework.Localization.LocalizationService Loc { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
        #pragma warning disable 1998
        /// <summary>
        /// Resolves path under the module that owns EditorPowertoolsMenuProvider, so
        /// "EditorPowertools/Overview" points into that module's resource root and not the Graph
        /// module's.
        /// </summary>
        internal static string ResourceUrl(string path)
        {
            return Paths.ToResource(typeof(EditorPowertoolsMenuProvider), path);
        }
    }
}
#pragma warning restore 1591
