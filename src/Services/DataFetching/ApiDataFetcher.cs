using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.Api;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Busca dados de APIs REST pelo endpoint do cubo (ou o do perfil), com paginação, autenticação e
/// limite de requisições tratados pelo ApiService.
/// </summary>
public class ApiDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IApiService _apiService;
    private readonly ILogger<ApiDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.API;

    public ApiDataFetcher(
        IApiService apiService,
        ILogger<ApiDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _apiService = apiService;
        _logger = logger;
    }

    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var endpoint = GetEndpoint(request);
        if (endpoint == null)
        {
            return DataFetchResult.Fail("Endpoint da API não encontrado");
        }

        var startTime = DateTime.UtcNow;
        var result = await _apiService.ExecutePaginatedRequestAsync(
            request.Profile,
            endpoint,
            request.Options?.LimitDataCount,
            request.Options?.ForceRefresh ?? false,
            cancellationToken,
            request.PreRequestToken);

        if (!result.Success)
        {
            return DataFetchResult.Fail(result.Error ?? "Erro ao buscar dados da API");
        }

        // Os campos são as chaves dos registros na ordem em que aparecem pela primeira vez; um
        // registro sem uma chave fica com null nela.
        var records = result.Data ?? new List<Dictionary<string, object?>>();
        var fields = records.SelectMany(record => record.Keys).Distinct().ToList();
        var rows = records
            .Select(record => fields.Select(field => record.TryGetValue(field, out var value) ? ToPlainValue(value) : null).ToList())
            .ToList();

        var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
        _logger.LogDebug("API lida: {RowCount} linhas, {ColumnCount} campos em {Time}ms",
            rows.Count, fields.Count, elapsed);

        return new DataFetchResult
        {
            Success = true,
            Fields = fields,
            Rows = rows,
            TimeToGetData = elapsed
        };
    }

    private static EndpointDto? GetEndpoint(CubeProcessRequest request) =>
        request.Cube?.GeneralBusinessIntegratorEndpoint ?? request.Profile?.ApiConnectionSettings?.Endpoint;

    /// <summary>
    /// Troca os JsonElement que ainda restam nos registros por valores simples, pelo
    /// ApiService.ConvertJsonElement; objetos e listas continuam aninhados para os caminhos de campo.
    /// </summary>
    private static object? ToPlainValue(object? value) => value switch
    {
        JsonElement element => ApiService.ConvertJsonElement(element),
        Dictionary<string, object?> nested => nested.ToDictionary(kv => kv.Key, kv => ToPlainValue(kv.Value)),
        List<object?> list => list.Select(ToPlainValue).ToList(),
        _ => value
    };

    /// <summary>
    /// Endpoint, URL e parâmetros formam a chave, sem headers, autenticação nem o token do
    /// pre-request, que muda a cada login.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var endpoint = GetEndpoint(request);
        var global = request.Profile?.ApiConnectionSettings?.GlobalApiSettings;
        return CacheKeyGenerator.GenerateKey(new
        {
            Type = ConnectionType.ToString(),
            BaseUrl = endpoint?.BaseUrl ?? global?.BaseUrl,
            endpoint?.UrlPath,
            Method = (endpoint?.Method ?? global?.Method)?.ToString(),
            endpoint?.DataExtractionPath,
            QueryParams = global?.QueryParams,
            Params = endpoint?.PayloadSettings?.Params,
            Body = endpoint?.PayloadSettings?.Body ?? global?.Body,
            endpoint?.PaginationSettings,
            LimitDataCount = request.Options?.LimitDataCount,
            ProfileId = request.Profile?.Id
        });
    }

    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // APIs têm cache mais longo que bancos e arquivos locais
        return 600000; // 10 minutos
    }
}
