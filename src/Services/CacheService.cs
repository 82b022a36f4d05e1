/*
 * Stores values in a distributed cache as strings produced by the injected serializer. Load reads
 * through the cache with a double check. It reads the key, then takes a lock named key + ".Lock"
 * and reads again. Only after both misses does it call the factory and store the result.
 */
using FENVOZO.Analyzers;
using FENVOZO.Interfaces;
using Microsoft.Extensions.Caching.Distributed;

namespace FENVOZO.Infrastructure.Services;

/// <summary>
/// Сервис кэширования
/// </summary>
[DiGenerate] // Регистрация в DI-контейнере c интерфейсом ICacheService
public class CacheService(IDistributedCache cache, ILockService lockService, ISerializer serializer) : ICacheService
{
  public async Task<T?> Get<T>(string key)
  {
    var result = await cache.GetStringAsync(key);

    return result == null ? default : serializer.FromString<T?>(result);
  }

  public async Task Set<T>(string key, T value, TimeSpan period, bool absolute)
  {
    var options = new DistributedCacheEntryOptions();

    // A zero or negative period leaves the options empty, so the entry gets no expiration.
    if (period > TimeSpan.Zero)
      options = absolute ? options.SetAbsoluteExpiration(period) : options.SetSlidingExpiration(period);

    await cache.SetStringAsync(key, serializer.ToString(value) ?? string.Empty, options);
  }

  public async Task Remove(string key) => await cache.RemoveAsync(key);

  public async Task<T?> Load<T>(string key, bool refresh, Func<Task<T?>> func, TimeSpan period, bool absolute)
  {
    var result = refresh ? default : await Get<T?>(key);

    if (result != null) return result;

    await using var _ = await lockService.Acquire(key + ".Lock");

    // The second read picks up a value that another caller stored while this one waited for the
    // lock; refresh skips both reads, so func always runs.
    result = refresh ? default : await Get<T?>(key);

    if (result != null) return result;

    var value = await func();

    await Set(key, value, period, absolute);

    return value;
  }
}
