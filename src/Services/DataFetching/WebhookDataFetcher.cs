using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.TelviRixWebhook;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Busca os dados que um webhook deixou no Azure Blob Storage: o arquivo JSON mais recente do cubo,
/// em {tenantId}/{projectId}/{cubeId}/, com tenant e projeto vindos de ApiConfig.
/// </summary>
public class WebhookDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly ITelviRixWebhookStorageService _storageService;
    private readonly ILogger<WebhookDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.Webhook;

    public WebhookDataFetcher(
        ITelviRixWebhookStorageService storageService,
        ILogger<WebhookDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _storageService = storageService;
        _logger = logger;
    }

    /// <summary>
    /// Uma lista JSON dá uma linha por elemento; um objeto, uma linha. Os campos são as chaves na ordem
    /// em que aparecem pela primeira vez; sem arquivo ainda, o resultado é um sucesso sem linhas.
    /// Erros do storage ou da configuração viram falha pela base.
    /// </summary>
    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var tenantId = request.ApiConfig?.TenantId;
        var projectId = request.ApiConfig?.ProjectId;
        var cubeId = request.Cube?.Id;
        if (tenantId == null || projectId == null || cubeId == null)
        {
            return DataFetchResult.Fail("Tenant, projeto ou cubo do webhook não informados");
        }

        var startTime = DateTime.UtcNow;
        var json = await _storageService.DownloadLatestWebhookFileAsync(tenantId.Value, projectId.Value, cubeId.Value);
        if (json == null)
        {
            _logger.LogDebug("Nenhum arquivo de webhook para o cubo {CubeId}", cubeId);
            return new DataFetchResult { Success = true };
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var records = (root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root })
            .Select(element => (Dictionary<string, object?>)ApiService.ConvertJsonElement(element)!)
            .ToList();

        var fields = records.SelectMany(r => r.Keys).Distinct().ToList();
        var rows = records.Select(r => fields.Select(f => r.GetValueOrDefault(f)).ToList()).ToList();

        var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
        _logger.LogDebug("Webhook lido: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
            rows.Count, fields.Count, elapsed);

        return new DataFetchResult
        {
            Success = true,
            Fields = fields,
            Rows = rows,
            TimeToGetData = elapsed
        };
    }

    /// <summary>
    /// Tenant, projeto e cubo identificam os arquivos do webhook.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        return CacheKeyGenerator.GenerateKey(new
        {
            Type = ConnectionType.ToString(),
            TenantId = request.ApiConfig?.TenantId,
            ProjectId = request.ApiConfig?.ProjectId,
            CubeId = request.Cube?.Id
        });
    }

    /// <summary>
    /// Um novo arquivo de webhook pode chegar a qualquer momento, por isso o cache é curto.
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        return 60000; // 1 minuto
    }
}
