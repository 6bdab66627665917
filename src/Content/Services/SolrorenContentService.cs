/*
 * Finds the site as the first published root node and home as that node's first child with content
 * type alias "home", each cast to the requested type or null.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;

namespace Solroren.Content.Services;

public class SolrorenContentService : ISolrorenContentService
{
    private readonly IPublishedContentQuery _publishedContentQuery;

    public SolrorenContentService(IPublishedContentQuery publishedContentQuery)
    {
        _publishedContentQuery = publishedContentQuery;
    }

    public T? GetSite<T>() where T : class, IPublishedContent
        => _publishedContentQuery.ContentAtRoot().FirstOrDefault() as T;

    /// <summary>
    /// The site is fetched untyped, so only the home child is cast to T; any missing step gives
    /// null.
    /// </summary>
    public T? GetHome<T>() where T : class, IPublishedContent
        => GetSite<IPublishedContent>()?.FirstChild(x => x.ContentType.Alias == "home") as T;
}
