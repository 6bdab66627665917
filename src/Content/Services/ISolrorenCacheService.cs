/*
 * Declares a keyed cache lookup that takes a value factory and a timeout.
 */
namespace Solroren.Content.Services;

public interface ISolrorenCacheService
{
    T RuntimeCacheGet<T>(string key, Func<T> factory, TimeSpan cacheTimeout);
}
