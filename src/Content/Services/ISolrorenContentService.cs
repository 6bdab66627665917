/*
 * Declares two typed lookups of published content: one for the site and one for its home page.
 */
using Umbraco.Cms.Core.Models.PublishedContent;

namespace Solroren.Content.Services;

public interface ISolrorenContentService
{
    T? GetSite<T>() where T : class, IPublishedContent;
    T? GetHome<T>() where T : class, IPublishedContent;
}
