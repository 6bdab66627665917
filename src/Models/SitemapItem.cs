/*
 * One sitemap entry; every value is a preformatted string.
 */
namespace Solroren.SitemapXml.Models;

public class SitemapItem
{
    public string? Location { get; set; }
    public string? LastModified { get; set; }
    public string? ChangeFrequency { get; set; }
    public string? Priority { get; set; }
}
