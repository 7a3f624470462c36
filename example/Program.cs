/*
 * The example site: does the site's and the CMS's part around the add-on. It registers the
 * stand-in CMS and Graph service, then the add-on with the three calls a site makes, and maps the
 * stand-in host's endpoints.
 */
using BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;
using EPiServer.StandIn;

var builder = WebApplication.CreateBuilder(args);
var addOn = typeof(ServiceCollectionExtensions).Assembly;

builder.Services.AddCmsStandIn(builder.Configuration, addOn);
builder.Services.AddContentGraph();
builder.Services.AddControllersWithViews().AddApplicationPart(addOn);
builder.Services.AddEditorPowertoolsGraph();

var app = builder.Build();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseEditorPowertoolsGraph();
app.MapEditorPowertoolsGraph();
app.MapCmsStandIn();
app.Run();

/// <summary>The entry point, public so that the tests can host the site in process.</summary>
public partial class Program;
