using MeasureApi.Models;
using MeasureApi.Services.Database;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Busca dados de bancos de dados executando a query do cubo com as configurações do perfil.
/// </summary>
public class DatabaseDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<DatabaseDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.Database;

    public DatabaseDataFetcher(
        IDatabaseService databaseService,
        ILogger<DatabaseDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var settings = request.Profile?.DbConnectionSettings;
        if (settings == null)
        {
            // Missing settings or a missing query give a failed result instead of an exception.
            return DataFetchResult.Fail("Configurações de banco de dados não encontradas");
        }

        if (string.IsNullOrWhiteSpace(request.Cube?.Query))
        {
            return DataFetchResult.Fail("Query do cubo não informada");
        }

        // The clock covers only ExecuteQueryAsync, so TimeToGetData excludes everything after it.
        var startTime = DateTime.UtcNow;
        var result = await _databaseService.ExecuteQueryAsync(
            settings,
            request.Cube.Query,
            null,
            request.Options?.LimitDataCount);

        if (!result.Success)
        {
            // Falls back to a generic message when the service reports failure without error text.
            return DataFetchResult.Fail(result.Error ?? "Erro ao executar query no banco de dados");
        }

        var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
        _logger.LogDebug("Query executada: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
            result.Rows.Count, result.Fields.Count, elapsed);

        return new DataFetchResult
        {
            Success = true,
            Fields = result.Fields,
            Rows = result.Rows,
            TimeToGetData = elapsed
        };
    }

    /// <summary>
    /// Conexão, query e limite formam a chave.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var settings = request.Profile?.DbConnectionSettings;
        // Only the values listed here separate cache entries. Settings not listed do not split the
        // cache.
        return CacheKeyGenerator.GenerateKey(new
        {
            Type = ConnectionType.ToString(),
            DatabaseType = settings?.DatabaseType?.ToString(),
            Host = settings?.Host,
            Port = settings?.Port,
            DatabaseName = settings?.GetDatabaseName(),
            Username = settings?.Username,
            ConnectionString = settings?.ConnectionString,
            Query = request.Cube?.Query,
            LimitDataCount = request.Options?.LimitDataCount,
            ProfileId = request.Profile?.Id
        });
    }

    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // The request is ignored, so every database cube is cached for the same 5 minutes.
        return 300000; // 5 minutos
    }
}
