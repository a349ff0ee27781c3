/*
 * Keeps fetch results and integer counters in an in-memory cache, each wrapped with its storage
 * time so that the TTL given on each read decides freshness. A side set of keys lets ClearAsync
 * remove every entry this service stored, since IMemoryCache offers no way to enumerate entries.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Cache em memória dos resultados de extração. Uma entrada mais velha que o TTL pedido na leitura
/// conta como ausente, e quem lê ou grava recebe sempre uma cópia, nunca o objeto guardado.
/// </summary>
public class CacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;
    /// <summary>
    /// The byte values are unused, so the dictionary acts as a concurrent set. Keys stay here after
    /// IMemoryCache evicts an entry, which only makes a later Remove do nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _keys = new();

    public CacheService(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    private sealed record Entry(object Value, DateTime StoredAt);

    public Task<DataFetchResult?> GetAsync(string cacheKey, int ttlMs)
    {
        // Copying on read matters because BaseDataFetcher sets FromCache = true on the returned
        // result, which would otherwise also flag the stored one.
        return Task.FromResult(TryGet(cacheKey, ttlMs) is DataFetchResult result ? Copy(result) : null);
    }

    public Task SetAsync(string cacheKey, DataFetchResult result, int ttlMs)
    {
        Store(cacheKey, Copy(result), ttlMs);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string cacheKey)
    {
        _memoryCache.Remove(cacheKey);
        _keys.TryRemove(cacheKey, out _);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        foreach (var key in _keys.Keys)
        {
            _memoryCache.Remove(key);
            _keys.TryRemove(key, out _);
        }
        return Task.CompletedTask;
    }

    public Task<int?> GetIntAsync(string cacheKey, int ttlMs)
    {
        return Task.FromResult(TryGet(cacheKey, ttlMs) is int value ? value : (int?)null);
    }

    public Task SetIntAsync(string cacheKey, int value, int ttlMs)
    {
        Store(cacheKey, value, ttlMs);
        return Task.CompletedTask;
    }

    private object? TryGet(string cacheKey, int ttlMs)
    {
        // Freshness uses the TTL of this read, not the one given at write time. For example, an
        // entry stored with 600000 ms and read with 60000 ms is a miss after 61 s, even though it
        // is still in memory. A key holding the other type (int versus DataFetchResult) also reads
        // as a miss.
        if (_memoryCache.TryGetValue(cacheKey, out Entry? entry) && entry != null &&
            (DateTime.UtcNow - entry.StoredAt).TotalMilliseconds <= ttlMs)
        {
            return entry.Value;
        }
        return null;
    }

    private void Store(string cacheKey, object value, int ttlMs)
    {
        // Math.Max keeps the expiration positive, since MemoryCache rejects a zero relative
        // expiration. A ttlMs of 0 gives a 1 ms lifetime.
        _memoryCache.Set(cacheKey, new Entry(value, DateTime.UtcNow), TimeSpan.FromMilliseconds(Math.Max(ttlMs, 1)));
        _keys[cacheKey] = 0;
    }

    private static DataFetchResult Copy(DataFetchResult source) => new()
    {
        Success = source.Success,
        Error = source.Error,
        Fields = new List<string>(source.Fields),
        Rows = source.Rows.Select(row => row.Select(CopyValue).ToList()).ToList(),
        TimeToGetData = source.TimeToGetData,
        FromCache = source.FromCache
    };

    /// <summary>
    /// Objetos e listas aninhados (linhas de APIs e webhooks) também são copiados.
    /// </summary>
    private static object? CopyValue(object? value) => value switch
    {
        Dictionary<string, object?> dict => dict.ToDictionary(kv => kv.Key, kv => CopyValue(kv.Value)),
        List<object?> list => list.Select(CopyValue).ToList(),
        _ => value
    };
}
