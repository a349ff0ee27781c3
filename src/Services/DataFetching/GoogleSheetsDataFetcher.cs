/*
 * Reads a Google Sheets range for a cube request and wraps the outcome as a DataFetchResult.
 * InternalFetchAsync checks the cube's sheet settings and the request's tokens, then hands the
 * read to IGoogleSheetsService and copies its rows, fields and FromCache flag into the result. The
 * two overrides give BaseDataFetcher a cache key and a one-hour lifetime.
 */
using MeasureApi.Models;
using MeasureApi.Services.GoogleSheets;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Busca dados do Google Sheets com suporte a atualização de token.
/// </summary>
public class GoogleSheetsDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IGoogleSheetsService _googleSheetsService;
    private readonly ILogger<GoogleSheetsDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.GoogleSheet;

    public GoogleSheetsDataFetcher(
        IGoogleSheetsService googleSheetsService,
        ILogger<GoogleSheetsDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _googleSheetsService = googleSheetsService;
        _logger = logger;
    }

    /// <summary>
    /// Every failure comes back as DataFetchResult.Fail, and so does any exception, so callers test
    /// Success instead of catching. The failures are missing settings, a missing sheet id, missing
    /// tokens and an unsuccessful service result.
    /// </summary>
    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        // The start time is taken before validation, so TimeToGetData covers the whole call,
        // including the remote read.
        var startTime = DateTime.UtcNow;

        try
        {
            // A null Cube or a null sheet configuration both end here.
            var sheetConfig = request.Cube?.GeneralBusinessIntegratorCubeSheet;
            if (sheetConfig == null)
            {
                return DataFetchResult.Fail("Configurações da planilha do Google Sheets não encontradas");
            }

            var sheetId = sheetConfig.SheetId;
            // Missing tab and start cell fall back to "Sheet1" and "A1". Only the sheet id is
            // required.
            var tabName = sheetConfig.TabName ?? "Sheet1";
            var startCell = sheetConfig.StartCell ?? "A1";

            // This check also rejects an empty string, not just null.
            if (string.IsNullOrEmpty(sheetId))
            {
                return DataFetchResult.Fail("ID da planilha do Google Sheets não informado");
            }

            // Verificar se temos tokens
            if (request.Options?.GoogleSheetsTokens == null)
            {
                return DataFetchResult.Fail("Tokens do Google Sheets não fornecidos");
            }

            // Buscar dados (o service lida com cache e atualização de token)
            var result = await _googleSheetsService.GetSheetDataAsync(
                sheetId,
                tabName,
                startCell,
                request.Options.GoogleSheetsTokens,
                request.Options?.ForceRefresh ?? false,
                request.Options?.DbPath);

            // The fallback message is used when the service reports failure without any error
            // text.
            if (!result.Success)
            {
                return DataFetchResult.Fail(result.Error ?? "Erro ao buscar dados do Google Sheets");
            }

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogDebug("Google Sheet lido: {RowCount} linhas, {ColumnCount} colunas em {Time}ms, Cache: {FromCache}",
                result.Rows.Count, result.Fields.Count, elapsed, result.FromCache);

            return new DataFetchResult
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                TimeToGetData = elapsed,
                FromCache = result.FromCache
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do Google Sheets");
            return DataFetchResult.Fail($"Erro ao processar Google Sheet: {ex.Message}");
        }
    }

    /// <summary>
    /// The key has no tokens, ForceRefresh or DbPath, so these do not split entries. ProfileId
    /// keeps different profiles that read the same sheet apart.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var sheetConfig = request.Cube?.GeneralBusinessIntegratorCubeSheet;
        return CacheKeyGenerator.GenerateKey(new
        {
            Type = ConnectionType.ToString(),
            SheetId = sheetConfig?.SheetId,
            TabName = sheetConfig?.TabName,
            StartCell = sheetConfig?.StartCell,
            LimitDataCount = request.Options?.LimitDataCount,
            ProfileId = request.Profile?.Id
        });
    }

    /// <summary>
    /// 3,600,000 ms = 60 × 60 × 1000, which is one hour.
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // Google Sheets têm cache longo por causa do rate limiting
        return 3600000; // 1 hora
    }
}
