using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Base dos fetchers: consulta o cache antes de buscar na fonte e guarda os resultados de sucesso.
/// Cada fetcher declara seu próprio ConnectionType e implementa IDataFetcher por meio de FetchAsync.
/// </summary>
public abstract class BaseDataFetcher
{
    private readonly ICacheService? _cacheService;
    private readonly ILogger _logger;

    protected BaseDataFetcher(ICacheService? cacheService, ILogger logger)
    {
        _cacheService = cacheService;
        _logger = logger;
    }

    /// <summary>
    /// Devolve o resultado do cache (marcado FromCache) quando existe e Options.ForceRefresh não foi
    /// pedido; senão busca na fonte. Uma exceção vira um resultado de falha.
    /// </summary>
    public async Task<DataFetchResult> FetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            string? cacheKey = null;
            var ttlMs = 0;
            if (_cacheService != null)
            {
                cacheKey = GenerateCacheKey(request);
                ttlMs = GetCacheTtlMs(request);

                if (request.Options?.ForceRefresh != true)
                {
                    var cached = await _cacheService.GetAsync(cacheKey, ttlMs);
                    if (cached != null)
                    {
                        _logger.LogDebug("Dados do cubo {CubeId} obtidos do cache", request.Cube?.Id);
                        cached.FromCache = true;
                        return cached;
                    }
                }
            }

            var result = await InternalFetchAsync(request, cancellationToken);

            if (_cacheService != null && cacheKey != null && result.Success)
            {
                await _cacheService.SetAsync(cacheKey, result, ttlMs);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do cubo {CubeId}", request.Cube?.Id);
            return DataFetchResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Busca os dados na fonte, sem cache.
    /// </summary>
    public abstract Task<DataFetchResult> InternalFetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default);

    protected abstract string GenerateCacheKey(CubeProcessRequest request);

    protected abstract int GetCacheTtlMs(CubeProcessRequest request);
}
