/*
 * Integration tests for the sitemap XML endpoints, run against the site in a test host backed by a
 * fresh SQLite database. SiteFixture builds and publishes a small content tree once, creating each
 * content type the first time it is used. The tests share that fixture through IClassFixture, so
 * pages they add and cache entries they fill carry over between tests. Responses are read as XML
 * in the sitemap 0.9 namespace, and one test calls SitemapComposer directly with the feature
 * switched off.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Solroren.SitemapXml.Composers;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;
using Xunit;
using static Umbraco.Cms.Core.Constants.DataTypes.Guids;

public class SiteFixture : WebApplicationFactory<Program>
{
    public HttpClient Client { get; }
    public IContent Home { get; }

    /// <summary>
    /// The client is created first, which starts the host; the pages below are then made through
    /// its services.
    /// </summary>
    public SiteFixture()
    {
        Client = CreateClient();
        var site = Page("site", "Site", -1);
        Home = Page("home", "Home", site.Id);
        // Only Page A sets priority and frequency; Home sets none and is expected to show daily
        // and 0.5.
        Page("page", "Page A", Home.Id, ("sitemapHide", false), ("sitemapPriority", "0.8"), ("sitemapFrequency", "weekly"));
        // Hidden sets sitemapHide to true, and Plain's type has no sitemap properties at all; both
        // are expected to be left out.
        Page("page", "Hidden", Home.Id, ("sitemapHide", true));
        Page("plain", "Plain", Home.Id);
        // The inner calls run first, giving the chain Site > Settings > Sitemap Settings > Sitemap
        // Categories.
        var categories = Page("sitemapCategories", "Sitemap Categories",
            Page("sitemapSettings", "Sitemap Settings", Page("settings", "Settings", site.Id).Id).Id);
        var news = Page("sitemapCategory", "News", categories.Id, ("identifier", "news"));
        // Story points at News through a document Udi built from its Key, so it is expected only
        // in sitemap-news.xml.
        Page("page", "Story", Home.Id, ("sitemapHide", false), ("sitemapCategory", Udi.Create("document", news.Key).ToString()));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Each host gets its own new temporary directory, so the SQLite database starts empty.
        var data = Directory.CreateTempSubdirectory().FullName;
        builder.UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={data}/Umbraco.sqlite.db;Cache=Shared;Foreign Keys=True;Pooling=True");
    }

    /// <summary>
    /// Creates the content type on first use, then creates, saves and publishes one node with the
    /// given property values, failing the test if publishing fails.
    /// </summary>
    public IContent Page(string alias, string name, int parentId, params (string Alias, object Value)[] values)
    {
        var contentTypes = Services.GetRequiredService<IContentTypeService>();
        if (contentTypes.Get(alias) is null)
        {
            var dataTypes = Services.GetRequiredService<IDataTypeService>();
            var strings = Services.GetRequiredService<IShortStringHelper>();
            var type = new ContentType(strings, -1) { Alias = alias, Name = alias };
            // Only home and page get the four sitemap properties and sitemapCategory gets
            // identifier; site, plain and the settings types get none.
            var properties = alias switch
            {
                "home" or "page" => new[] { ("sitemapHide", CheckboxGuid), ("sitemapPriority", TextstringGuid),
                    ("sitemapFrequency", TextstringGuid), ("sitemapCategory", ContentPickerGuid) },
                "sitemapCategory" => new[] { ("identifier", TextstringGuid) },
                _ => [],
            };
            foreach (var (propertyAlias, dataType) in properties)
            {
                // Data types are looked up by Umbraco's built-in data type Guids, blocking on the
                // async call.
                type.AddPropertyType(new PropertyType(strings, dataTypes.GetAsync(dataType).Result!, propertyAlias));
            }
            Assert.True(contentTypes.CreateAsync(type, Constants.Security.SuperUserKey).Result.Success);
        }

        var contentService = Services.GetRequiredService<IContentService>();
        var content = contentService.Create(name, parentId, alias);
        foreach (var (propertyAlias, value) in values)
        {
            content.SetValue(propertyAlias, value);
        }
        contentService.Save(content);
        // The "*" culture list publishes every culture of the node.
        Assert.True(contentService.Publish(content, ["*"]).Success);
        return content;
    }

    /// <summary>
    /// Asserts an XML media type, then returns every element with the given local name in the
    /// sitemap namespace, at any depth.
    /// </summary>
    public async Task<XElement[]> Get(string path, string element)
    {
        var response = await Client.GetAsync(path);
        Assert.Contains("xml", response.Content.Headers.ContentType?.MediaType);
        return XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants(XName.Get(element, "http://www.sitemaps.org/schemas/sitemap/0.9")).ToArray();
    }

    public async Task<string[]> Locations(string path)
        => (await Get(path, "loc")).Select(x => x.Value).ToArray();
}

public class SitemapTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task IndexListsTheDefaultAndEachCategorySitemap()
        => Assert.Equal(["http://localhost/sitemap-uncategorised.xml", "http://localhost/sitemap-news.xml"], await site.Locations("/sitemap.xml"));

    [Fact]
    public async Task CategorySitemapListsThePagesOfThatCategory()
    {
        Assert.Equal(["http://localhost/home/story/"], await site.Locations("/sitemap-news.xml"));

        // Joins each url element's children with "|", e.g. loc|yyyy-mm-dd|daily|0.5 for Home.
        var urls = (await site.Get("/sitemap-uncategorised.xml", "url")).Select(x => string.Join("|", x.Elements().Select(e => e.Value))).ToArray();
        Assert.Contains(urls, x => Regex.IsMatch(x, @"^http://localhost/home/\|\d{4}-\d\d-\d\d\|daily\|0\.5$"));
        Assert.Contains(urls, x => Regex.IsMatch(x, @"^http://localhost/home/page-a/\|\d{4}-\d\d-\d\d\|weekly\|0\.8$"));
    }

    [Fact]
    public async Task HiddenPagesPagesWithoutSitemapHideAndUnknownCategoriesAreLeftOut()
    {
        var locations = await site.Locations("/sitemap-uncategorised.xml");
        Assert.DoesNotContain("http://localhost/home/hidden/", locations);
        Assert.DoesNotContain("http://localhost/home/plain/", locations);
        // An unknown category must still answer with XML, just with no url elements.
        Assert.Empty(await site.Get("/sitemap-unknown.xml", "url"));
    }

    [Fact]
    public async Task PublishingClearsTheCachedPageList()
    {
        await site.Locations("/sitemap-uncategorised.xml");
        var cache = site.Services.GetRequiredService<AppCaches>().RuntimeCache;
        // The first request is expected to fill the entry keyed by Home's Key with an empty
        // suffix.
        Assert.NotNull(cache.Get($"sitemap-{site.Home.Key}-"));

        site.Page("page", "Late", site.Home.Id, ("sitemapHide", false));

        // Late appearing right after publishing shows that the cached list was not served again.
        Assert.Contains("http://localhost/home/late/", await site.Locations("/sitemap-uncategorised.xml"));
    }

    [Fact]
    public void DisabledSettingsAddNothing()
    {
        // A separate service collection lets the composer's registrations be counted without
        // touching the running site.
        var services = new ServiceCollection();
        var config = new ConfigurationBuilder().AddInMemoryCollection([new("SolrorenSitemap:Enabled", "false")]).Build();
        var builder = services.AddUmbraco(site.Services.GetRequiredService<IWebHostEnvironment>(), config);
        var count = services.Count;

        new SitemapComposer().Compose(builder);

        // An unchanged count means Compose added no services while SolrorenSitemap:Enabled is
        // false.
        Assert.Equal(count, services.Count);
    }
}
