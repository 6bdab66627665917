/*
 * Serves XML sitemaps built from Umbraco published content. Index lists one sitemap file URL for
 * the uncategorised set, plus one per configured category, and Category renders the entries of one
 * set. The home node returned by FindContent becomes CurrentPage. ProcessSitemapUrls walks that
 * node's tree and asks SitemapItem to keep only nodes whose category identifier matches the
 * request. Each set's entry list is cached under a key starting with the configured prefix, which
 * the publish handler clears.
 */
using Solroren.Content.Services;
using Solroren.SitemapXml.Configuration;
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Web.Common.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Solroren.SitemapXml.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Umbraco.Extensions;

namespace Solroren.SitemapXml.Controllers;

public class SitemapXmlController : UmbracoPageController, IVirtualPageController
{
    private readonly ILogger<SitemapXmlController> _logger;
    private readonly ISolrorenContentService _contentService;
    private readonly IPublishedValueFallback _publishedValueFallback;
    private readonly ISolrorenCacheService _cacheService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Filled from configuration in the constructor; missing keys keep the SitemapOptions defaults,
    /// a 10-second cache and the "sitemap" prefix.
    /// </summary>
    private readonly SitemapOptions _sitemapConfig = new();
    
    /// <summary>
    /// URL suffix for nodes with no category; Category maps it back to the empty identifier.
    /// </summary>
    public const string DefaultFileSuffix = "uncategorised";

    public SitemapXmlController(
        ILogger<SitemapXmlController> logger,
        ICompositeViewEngine compositeViewEngine,
        ISolrorenContentService contentService,
        IPublishedValueFallback publishedValueFallback,
        ISolrorenCacheService cacheService,
        IHttpContextAccessor httpContextAccessor,
        IConfiguration configuration)
        : base(logger, compositeViewEngine)
    {
        _logger = logger;
        _contentService = contentService;
        _httpContextAccessor = httpContextAccessor;
        _publishedValueFallback = publishedValueFallback;
        _cacheService = cacheService;
        _configuration = configuration;
        _configuration.GetSection(SitemapOptions.SectionName).Bind(_sitemapConfig);
    }

    // All this exists to provide a route in Umbraco format...
    public IPublishedContent? FindContent(ActionExecutingContext actionExecutingContext)
    {
        // The returned home node becomes CurrentPage for both actions; when it is null, Category
        // renders an empty sitemap.
        return _contentService.GetHome<IPublishedContent>();
    }
    
    [HttpGet]
    public IActionResult Index()
    {
        // The base URL comes from the current request with the host lowercased, so the listed file
        // URLs follow whatever host the request used.
        var root = _httpContextAccessor.HttpContext?.Request.Scheme + "://" + _httpContextAccessor.HttpContext?.Request.Host.ToString().ToLowerInvariant();

        var viewModel = new SitemapIndexViewModel();
        
        // Add the default sitemap
        viewModel.SitemapFiles.Add(new SitemapFile { Location = $"{root}/sitemap-{DefaultFileSuffix}.xml" });

        // Check if we have any categoies and add any additional items to the model
        var categories = GetSitemapCategories();
        if (categories != null && categories.Any())
        {
            foreach (var category in categories)
            {
                // This identifier is the suffix that Category later compares with each node's
                // category identifier, so /sitemap-news.xml lists nodes whose category identifier
                // is "news".
                var identifier = category.Value<string>("identifier", defaultValue: string.Empty);
                viewModel.SitemapFiles.Add(new SitemapFile { Location = $"{root}/sitemap-{identifier}.xml" });
            }
        }
        
        return View("~/Views/SitemapXml.cshtml", viewModel);
    }
    
    [HttpGet]
    public IActionResult Category(string category)
    {
        // The value comes from the URL and is then used both in the cache key and in the
        // identifier comparison.
        category = category.CleanForXss();
        
        var viewModel = new SitemapCategoryViewModel();
        if (CurrentPage == null)
        {
            return View("~/Views/SitemapXmlCategory.cshtml", viewModel);
        }
        
        // Empty and "uncategorised" both become the empty string, which SitemapItem matches
        // against nodes with no category or a blank identifier.
        if (string.IsNullOrEmpty(category) || category == DefaultFileSuffix)
        {
            category = string.Empty;
        }

        // The key joins prefix, home node key and category: with prefix "sitemap" and category
        // "news" it is "sitemap-{key}-news", and the uncategorised key ends in "-". The tree is
        // walked only on a cache miss, and entries last CacheTimeout seconds or until a publish
        // clears every key starting with the prefix.
        viewModel.Items = _cacheService.RuntimeCacheGet<List<SitemapItem>>(
            $"{_sitemapConfig.CachePrefix}-{CurrentPage.Key}-{category}",
            () => ProcessSitemapUrls(CurrentPage, category),
            cacheTimeout: TimeSpan.FromSeconds(_sitemapConfig.CacheTimeout));

        // Active becomes true only when at least one entry matched.
        if (viewModel.Items.Any())
        {
            viewModel.Active = true;
        }
        
        return View("~/Views/SitemapXmlCategory.cshtml", viewModel);
    }

    /// <summary>
    /// Depth-first and pre-order: each node's entry comes before those of its descendants, in child
    /// order. A node rejected by SitemapItem still has its children searched.
    /// </summary>
    private List<SitemapItem> ProcessSitemapUrls(
        IPublishedContent node,
        string requestedCategory)
    {
        var sitemapItems = new List<SitemapItem>();
        
        // Process the main node
        var item = SitemapItem(node, requestedCategory);
        if (item != null)
        {
            sitemapItems.Add(item);
        }
        
        // Process any children
        if (node.Children() != null && node.Children().Any())
        {
            foreach (var child in node.Children())
            {
                sitemapItems.AddRange(ProcessSitemapUrls(child, requestedCategory));
            }
        }
        
        return sitemapItems;
    }

    private SitemapItem? SitemapItem(IPublishedContent node, string requestedCategory)
    {
        // A node with no sitemapCategory value, or whose category has a blank identifier, counts
        // as uncategorised (the empty string).
        var itemCategoryIdentifier = string.Empty;
        var itemCategoryNode = node
            .Value<IPublishedContent?>("sitemapCategory");

        if (itemCategoryNode is not null)
        {
            itemCategoryIdentifier = itemCategoryNode
                .Value<string>("identifier", defaultValue: string.Empty);
        }

        if (string.IsNullOrWhiteSpace(itemCategoryIdentifier))
        {
            itemCategoryIdentifier = string.Empty;
        }

        // The match is an exact, case-sensitive comparison with the requested category.
        if (itemCategoryIdentifier != requestedCategory)
        {
            return null;
        }

        // Nodes whose type lacks the sitemapHide property are left out entirely.
        if (!node.HasProperty("sitemapHide"))
        {
            return null;
        }
        
        var hide = node.Value<bool>("sitemapHide");
        if (hide)
        {
            return null;
        }

        // Priority and frequency fall back to "0.5" and "daily" when the property has no value,
        // and the date keeps only yyyy-MM-dd.
        var sitemapItem = new SitemapItem
        {
            Location = node.Url(mode: UrlMode.Absolute),
            LastModified = node.UpdateDate.ToString("yyyy-MM-dd"),
            Priority = node.Value<string>("sitemapPriority", fallback: Fallback.ToDefaultValue, defaultValue: "0.5"),
            ChangeFrequency = node.Value<string>("sitemapFrequency", fallback: Fallback.ToDefaultValue, defaultValue: "daily")
        };

        return sitemapItem;
    }

    private List<IPublishedContent>? GetSitemapCategories()
    {
        var site = _contentService.GetSite<IPublishedContent>();
        // Categories are found by alias along site, settings, sitemapSettings, sitemapCategories,
        // taking the first matching child at each level. If any level is missing, the result is
        // null and Index lists only the uncategorised file.
        var settings = site?.FirstChild(x => x.ContentType.Alias == "settings");
        var sitemap = settings?.FirstChild(x => x.ContentType.Alias == "sitemapSettings");
        var categoriesRoot = sitemap?.FirstChild(x => x.ContentType.Alias == "sitemapCategories");
        if (categoriesRoot is null)
        {
            return null;
        }

        var categories = categoriesRoot.Children(x => x.ContentType.Alias == "sitemapCategory");
        if (categories is null)
        {
            return null;
        }

        return categories.ToList();
    }
}
