/*
 * Registers the sitemap feature with Umbraco when the SolrorenSitemap configuration section leaves
 * it enabled. It adds the content and cache services and hooks a publish handler that clears
 * cached sitemaps. It also marks /sitemap*.xml requests as server-side requests, and maps an index
 * route and a per-category controller route. The options are read once, at composition.
 */
using Solroren.Content.Services;
using Solroren.SitemapXml.Configuration;
using Solroren.SitemapXml.Controllers;
using Solroren.SitemapXml.Notifications;
using Microsoft.AspNetCore.Builder;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Web.Common.ApplicationBuilder;
using Umbraco.Cms.Web.Common.Routing;
using Umbraco.Extensions;

namespace Solroren.SitemapXml.Composers;

public class SitemapComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        var configuration = builder.Config.GetSection(SitemapOptions.SectionName);
        var sitemapOptions = new SitemapOptions();
        configuration.Bind(sitemapOptions);
        
        // With Enabled false, nothing below is registered, so no sitemap routes, services or
        // cache-clearing handler exist.
        if(!sitemapOptions.Enabled) {
            return;
        }
        
        builder.Services.AddScoped<ISolrorenContentService, SolrorenContentService>();
        builder.Services.AddSingleton<ISolrorenCacheService, SolrorenCacheService>();
        builder.AddNotificationHandler<ContentPublishedNotification, SitemapPublishedNotification>();

        /*
         * Only pass through sitemap-*.xml urls if it meets the following criteria:

            - Starts with /sitemap
            - Ends with .xml
         */
        builder.Services.Configure<UmbracoRequestOptions>(options =>
        {
            // Both checks are case-sensitive and both must pass: "/sitemap-news.xml" returns true,
            // while "/Sitemap.xml" or "/sitemap" returns false.
            options.HandleAsServerSideRequest = httpRequest =>
            {
                var passThrough = true;
                var path = httpRequest.Path.ToString();

                if (!path.StartsWith("/sitemap"))
                {
                    passThrough = false;
                }

                if (!path.EndsWith(".xml"))
                {
                    passThrough = false;
                }

                return passThrough;
            };
        });
        
        builder.Services.Configure<UmbracoPipelineOptions>(options =>
        {
            options.AddFilter(new UmbracoPipelineFilter("SitemapXmlController")
            {
                Endpoints = app =>
                {
                    app.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllerRoute(
                            name: "Sitemap Xml",
                            pattern: "/sitemap.xml",
                            defaults: new { controller = "SitemapXml", action = "Index" });

                        // The Category action receives the text between "sitemap-" and ".xml", for
                        // example "news" for /sitemap-news.xml.
                        endpoints.MapControllerRoute(
                            name: "Sitemap Xml",
                            pattern: "/sitemap-{category}.xml",
                            defaults: new { controller = "SitemapXml", action = "Category" });
                    });
                }
            });
        });
    }
}
