/*
 * Entries of one sitemap set; Active marks a non-empty set.
 */
namespace Solroren.SitemapXml.Models;

public class SitemapCategoryViewModel
{
    public bool Active { get; set; } = false;
    public List<SitemapItem> Items { get; set; } = new();
}
