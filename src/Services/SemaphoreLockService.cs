using System.Collections.Concurrent;
using FENVOZO.Interfaces;

namespace FENVOZO.Infrastructure.Services;

public class SemaphoreLockService : ILockService
{
    private static readonly ConcurrentDictionary<object, SemaphoreSlim> Locks = new();
    
    public async Task<IAsyncDisposable?> Acquire(string key)
    {
        var semaphore = Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        // The last holder took this semaphore out on release: hold the key with it, unless another caller has
        // put a new one in meanwhile; then wait for that one.
        if (Locks.GetOrAdd(key, semaphore) == semaphore)
            return new SemaphoreLock(key, semaphore);
        semaphore.Release();
        return await Acquire(key);
    }

    public Task<IAsyncDisposable?> TryAcquire(string key)
    {
        var semaphore = new SemaphoreSlim(0, 1);
        var result = Locks.TryAdd(key, semaphore) ? new SemaphoreLock(key, semaphore) : null;
        return Task.FromResult<IAsyncDisposable?>(result);
    }
    
    private class SemaphoreLock : IAsyncDisposable
    {
        private readonly string _key;
        private readonly SemaphoreSlim _semaphore;

        public SemaphoreLock(string key, SemaphoreSlim semaphore)
        {
            _key = key;
            _semaphore = semaphore;
        }

        public ValueTask DisposeAsync()
        {
            // Taken out while still held, so that no caller can take it after the release beside a new one.
            Locks.TryRemove(new KeyValuePair<object, SemaphoreSlim>(_key, _semaphore));
            
            _semaphore.Release();
            
            return ValueTask.CompletedTask;
        }
    }
}
