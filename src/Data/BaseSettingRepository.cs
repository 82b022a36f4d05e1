/*
 * Serves named settings to derived repositories through a one-hour distributed string cache in
 * front of the Setting table. Load reads the cache first. On a miss it takes a per-name lock,
 * rechecks the cache, then reads the row or falls back to the caller's default, and caches that
 * string. Save writes the row under the same lock key and then overwrites the cache entry.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Caching.Distributed;

namespace FENVOZO.Infrastructure.Data;

public class BaseSettingRepository<TContext> : EfRepository<Setting, TContext>
    where TContext : DbContext
{
    /// <summary>
    /// Expiry is absolute, so an entry is refreshed only by a miss after 60 minutes or by a Save.
    /// </summary>
    private static readonly DistributedCacheEntryOptions CacheOptions = new DistributedCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(60));
    private readonly IDistributedCache _cache;
    private readonly ILockService _lockService;

    public BaseSettingRepository(IServiceProvider services, IDistributedCache cache, ILockService lockService) : base(services)
    {
        _cache = cache;
        _lockService = lockService;
    }


    protected async Task<T> Load<T>(string name, T defValue)
    {
        var cacheKey = CacheKey(name);
        
        // Try to get from cache first
        var cached = await _cache.GetStringAsync(cacheKey);
        if (cached != null)
        {
            return Setting.FromString<T>(cached);
        }

        // Acquire lock to prevent race conditions
        await using var _ = await _lockService.Acquire(cacheKey + ".Lock");
        
        // Double-check cache after acquiring lock
        cached = await _cache.GetStringAsync(cacheKey);
        if (cached != null)
        {
            return Setting.FromString<T>(cached);
        }

        // Load from database
        var setting = await Query().FirstOrDefaultAsync(x => x.Name == name);
        // A missing row still caches the serialized default, so later Loads skip the database
        // until expiry or a Save.
        var result = setting != null ? Setting.FromString<T>(setting.Value) : defValue;
        
        // Cache the result
        await _cache.SetStringAsync(cacheKey, setting?.Value??Setting.ToString(result), CacheOptions);
        return result;
    }

    protected async Task Save(string name, object value)
    {
        var cacheKey = CacheKey(name);
        
        // Acquire lock to prevent race conditions
        await using var _ = await _lockService.Acquire(cacheKey + ".Lock");
        
        var setting = await Query().FirstOrDefaultAsync(x => x.Name == name);
        if (setting == null)
        {
            setting = new Setting { Name = name };
        }
        
        // The cache gets this exact string, so Load parses the same text whether it comes from the
        // cache or the database.
        setting.Value = Setting.ToString(value);
        await UpdateFixed(setting);
        
        // Update cache
        await _cache.SetStringAsync(cacheKey, setting.Value, CacheOptions);
    }

    private string CacheKey(string name)
    {
        // The lock key is this key plus ".Lock", so Load and Save for one name share a single
        // lock.
        return $"BaseSettingRepository.{name}";
    }
}
