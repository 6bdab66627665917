/*
 * One sitemap file URL listed in the sitemap index.
 */
namespace Solroren.SitemapXml.Models;

public class SitemapFile
{
    public string Location { get; set; } = string.Empty;
}
