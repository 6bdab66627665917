/*
 * Clears cached sitemap lists on every content publish, whichever node changed, by removing
 * runtime cache entries whose key starts with the configured prefix.
 */
using Solroren.SitemapXml.Configuration;
using Microsoft.Extensions.Configuration;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;

namespace Solroren.SitemapXml.Notifications;

public class SitemapPublishedNotification : INotificationHandler<ContentPublishedNotification>
{
    private readonly IAppPolicyCache _runtimeCache;
    private readonly SitemapOptions _sitemapOptions = new();

    public SitemapPublishedNotification(
        AppCaches appCaches,
        IConfiguration configuration)
    {
        _runtimeCache = appCaches.RuntimeCache;
        configuration.GetSection(SitemapOptions.SectionName).Bind(_sitemapOptions);
    }

    public void Handle(ContentPublishedNotification notification)
        => _runtimeCache.ClearByRegex("^" + _sitemapOptions.CachePrefix);
}
