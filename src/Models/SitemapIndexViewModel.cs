/*
 * Sitemap index model: one entry per sitemap file, uncategorised first.
 */
namespace Solroren.SitemapXml.Models;

public class SitemapIndexViewModel
{
    public bool Active { get; set; } = false;
    public List<SitemapFile> SitemapFiles { get; set; } = new();
}
