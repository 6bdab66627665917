/*
 * Implements the cache lookup on top of Umbraco's runtime cache, taken from AppCaches when the
 * service is constructed.
 */
using Umbraco.Cms.Core.Cache;
using Umbraco.Extensions;

namespace Solroren.Content.Services;

public class SolrorenCacheService : ISolrorenCacheService
{
    private readonly IAppPolicyCache _runtimeCache;

    public SolrorenCacheService(AppCaches appCaches)
    {
        _runtimeCache = appCaches.RuntimeCache;
    }

    /// <summary>
    /// GetCacheItem returns the item stored under key, or runs factory and keeps its result for
    /// cacheTimeout; the ! only silences the nullable warning.
    /// </summary>
    public T RuntimeCacheGet<T>(string key, Func<T> factory, TimeSpan cacheTimeout)
        => _runtimeCache.GetCacheItem(key, factory, cacheTimeout)!;
}
