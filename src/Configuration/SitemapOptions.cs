/*
 * Settings bound from the SolrorenSitemap section; CacheTimeout is in seconds.
 */
namespace Solroren.SitemapXml.Configuration;

public class SitemapOptions
{
    public const string SectionName = "SolrorenSitemap";
    public bool Enabled { get; set; } = true;
    public int CacheTimeout { get; set; } = 10;
    public string CachePrefix { get; set; } = "sitemap";
}
