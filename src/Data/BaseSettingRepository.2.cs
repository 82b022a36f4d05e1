/*
 * Keeps named settings as strings in the database and mirrors them in a distributed cache for 60
 * minutes. Load reads the cache first, then takes a per-name lock, checks the cache again and only
 * then queries. Concurrent misses for one name therefore reach the database once. Save takes the
 * same lock, writes the row and then refreshes the cache.
 */
using AutoMapper;
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;

namespace FENVOZO.Infrastructure.Data;

public class BaseSettingRepository: EfRepository<Setting>
{
  private readonly IDistributedCache _cache;
  private readonly ILockService _lockService;

  public BaseSettingRepository(IServiceProvider services, IMapper mapper, IDistributedCache cache, ILockService lockService)
    : base(services, mapper)
  {
    _cache = cache;
    _lockService = lockService;
  }

  private static readonly DistributedCacheEntryOptions CacheOptions = 
    new DistributedCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(60));

  private string CacheKey(string name)
    => $"{nameof(BaseSettingRepository)}.{name}";

  protected async Task<T?> Load<T>(string name, T? defValue = default)
  {
    var key = CacheKey(name);

    var val = await _cache.GetStringAsync(key);
    if (val is not null) return Setting.FromString<T?>(val);

    await using var @lock = await _lockService.Acquire(key);

    // This second check catches a value cached by another caller that held the lock while this one
    // waited.
    val = await _cache.GetStringAsync(key);
    if (val is not null) return Setting.FromString<T?>(val);

    var setting = await Query().FirstOrDefaultAsync(x => x.Name == name);
    var value = setting is not null ? Setting.FromString<T?>(setting.Value) : defValue;

    // When no row exists, the default's string form is cached, so later loads return that default
    // without querying until expiry.
    await _cache.SetStringAsync(key, setting?.Value ?? Setting.ToString(value), CacheOptions);

    return value;
  }

  protected async Task Save(string name, object? value)
  {
    var key = CacheKey(name);
    await using var @lock = await _lockService.Acquire(key);

    var setting = await Query().FirstOrDefaultAsync(x => x.Name == name);
    if (setting is null) setting = new Setting { Name = name };
    setting.Value = Setting.ToString(value);

    await Update(setting);
    // The cache is set only after Update returns, so an exception from Update leaves the old
    // cached value in place.
    await _cache.SetStringAsync(key, setting.Value, CacheOptions);
  }
}
