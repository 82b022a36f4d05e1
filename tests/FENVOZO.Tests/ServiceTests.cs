/*
 * Tests the JSON serializer, the semaphore lock service, the cache service built on a distributed
 * memory cache, and two options validators, each with small inputs whose results are checked
 * exactly.
 */
using FENVOZO.Infrastructure.Services;
using FENVOZO.Infrastructure.Services.Sms;
using FENVOZO.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENVOZO.Tests;

public class ServiceTests
{
    private record Item(string Name, int Count, string? Note);

    private readonly JsonSerializer _serializer = new(NullLogger<JsonSerializer>.Instance);

    [Fact]
    public void JsonSerializer_WritesCamelCaseWithoutDefaults_AndReadsBack()
    {
        var json = _serializer.ToString(new Item("a", 0, null));

        // Camel case, and default values are left out: Count 0 and the null Note are both missing.
        Assert.Equal("{\"name\":\"a\"}", json);
        Assert.Equal(new Item("b", 2, "c"), _serializer.FromString<Item>("{\"name\":\"b\",\"count\":2,\"note\":\"c\"}"));
        Assert.Equal(new Item("b", 2, null), _serializer.FromString("{\"name\":\"b\",\"count\":2}", typeof(Item)));
    }

    [Fact]
    public void JsonSerializer_GivesDefaultForEmptyOrBadJson()
    {
        // Empty or broken JSON gives the type's default: null for the record and 0 for int.
        Assert.Null(_serializer.FromString<Item>(""));
        Assert.Equal(0, _serializer.FromString<int>("{bad"));
        Assert.Null(_serializer.FromString("", typeof(Item)));
        Assert.Null(_serializer.FromString("[1,", typeof(Item)));
    }

    [Fact]
    public async Task SemaphoreLockService_TryAcquireIsNullWhileTheKeyIsHeld()
    {
        var locks = new SemaphoreLockService();
        var key = Guid.NewGuid().ToString();

        var held = await locks.Acquire(key);
        // While the key is held, TryAcquire returns null at once instead of waiting.
        Assert.Null(await locks.TryAcquire(key));

        var waiting = locks.Acquire(key);
        // Acquire waits until the first holder releases the key.
        Assert.False(waiting.IsCompleted);
        await held!.DisposeAsync();
        await (await waiting)!.DisposeAsync();

        var again = await locks.TryAcquire(key);
        Assert.NotNull(again);
        await again.DisposeAsync();

        var inside = 0;
        var overlap = false;
        // Two tasks take the same key up to 200000 times each; the counter goes above 1 only if
        // both are inside together, and the loop stops as soon as that happens.
        await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(async () =>
        {
            for (var i = 0; i < 200000 && !overlap; i++)
            {
                await using var held = await locks.Acquire(key);
                overlap |= Interlocked.Increment(ref inside) > 1;
                // The yield gives the other task a chance to run while the lock is held.
                await Task.Yield();
                Interlocked.Decrement(ref inside);
            }
        })));
        Assert.False(overlap);
    }

    [Fact]
    public async Task CacheService_SetsGetsRemovesAndLoadsOnce()
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddDistributedMemoryCache()
            .AddSingleton<ILockService, SemaphoreLockService>()
            .AddSingleton<ISerializer, JsonSerializer>()
            .AddSingleton<ICacheService, CacheService>()
            .BuildServiceProvider();
        var cache = services.GetRequiredService<ICacheService>();

        await cache.Set("item", new Item("a", 1, null), TimeSpan.FromMinutes(1), true);
        Assert.Equal(new Item("a", 1, null), await cache.Get<Item>("item"));
        await cache.Remove("item");
        Assert.Null(await cache.Get<Item>("item"));

        var calls = 0;
        Task<Item?> Load() => Task.FromResult<Item?>(new Item("n", ++calls, null));
        // The second call finds the cached item, so Load does not run again and Count stays 1.
        Assert.Equal(1, (await cache.Load("load", false, Load, TimeSpan.FromMinutes(1), false))!.Count);
        Assert.Equal(1, (await cache.Load("load", false, Load, TimeSpan.FromMinutes(1), false))!.Count);
        // Passing true reloads, so Count becomes 2, and the new item is stored, as the Get on the
        // next line shows.
        Assert.Equal(2, (await cache.Load("load", true, Load, TimeSpan.FromMinutes(1), false))!.Count);
        Assert.Equal(2, (await cache.Get<Item>("load"))!.Count);
    }

    [Fact]
    public void OptionsValidator_FailsOnAMissingRequiredValue()
    {
        // Only the login is set, so the message names the missing password and not the login.
        var result = new SmsTrafficOptionsValidator().Validate(null, new SmsTrafficOptions { SmsTrafficLogin = "login" });

        Assert.True(result.Failed);
        Assert.Contains(nameof(SmsTrafficOptions.SmsTrafficPassword), result.FailureMessage);
        Assert.DoesNotContain(nameof(SmsTrafficOptions.SmsTrafficLogin), result.FailureMessage);
        Assert.True(new MailOptionsValidator().Validate(null, new MailOptions
        {
            From = "a@b.c", Host = "h", Port = 25, Ssl = "None", Username = "u", Password = "p"
        }).Succeeded);
    }
}
