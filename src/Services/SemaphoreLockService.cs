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
        return new SemaphoreLock(key, semaphore);
    }

    public async Task<IAsyncDisposable?> TryAcquire(string key)
    {
        var result = Locks.ContainsKey(key) ? null : await Acquire(key);
        return result;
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
            _semaphore.Release();
            
            if (_semaphore.CurrentCount == 1)
                Locks.TryRemove(_key, out _);
            
            return ValueTask.CompletedTask;
        }
    }
}
