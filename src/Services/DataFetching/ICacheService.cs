namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Interface para serviço de cache.
/// </summary>
public interface ICacheService
{
    /// <summary>
    /// Obtém um valor do cache.
    /// Retorna null se não estiver em cache ou se estiver expirado.
    /// </summary>
    Task<DataFetchResult?> GetAsync(string cacheKey, int ttlMs);
    
    /// <summary>
    /// Armazena um valor no cache.
    /// </summary>
    Task SetAsync(string cacheKey, DataFetchResult result, int ttlMs);
    
    /// <summary>
    /// Remove uma chave do cache.
    /// </summary>
    Task RemoveAsync(string cacheKey);
    
    /// <summary>
    /// Remove todas as chaves do cache.
    /// </summary>
    Task ClearAsync();
    
    /// <summary>
    /// Obtém um valor int do cache.
    /// Retorna null se não estiver em cache ou se estiver expirado.
    /// </summary>
    Task<int?> GetIntAsync(string cacheKey, int ttlMs);
    
    /// <summary>
    /// Armazena um valor int no cache.
    /// </summary>
    Task SetIntAsync(string cacheKey, int value, int ttlMs);
}
