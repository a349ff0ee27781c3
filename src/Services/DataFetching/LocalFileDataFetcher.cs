/*
 * Loads fields and rows from a file named in the request profile's local-file settings.
 * InternalFetchAsync maps normalized field names to their declared value types for the cube's
 * selected fields. It passes that map, the file path and type, the sheet id, the row limit and the
 * start cell to ILocalFileService, and turns the reply into a DataFetchResult. The cache key
 * includes the file's last write time and size, so an edited file gets a fresh key, and entries
 * live five minutes.
 */
using MeasureApi.Models;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging;
using System.IO;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Busca dados de arquivos locais (Excel, CSV, JSON).
/// </summary>
public class LocalFileDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly ILocalFileService _localFileService;
    private readonly ILogger<LocalFileDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.LocalFile;

    public LocalFileDataFetcher(
        ILocalFileService localFileService,
        ILogger<LocalFileDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _localFileService = localFileService;
        _logger = logger;
    }

    /// <summary>
    /// Every failure comes back as DataFetchResult.Fail, and so does any exception thrown while
    /// building the map or reading, so callers test Success.
    /// </summary>
    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            var fileSettings = request.Profile?.LocalFileConnectionSettings;
            // An empty path fails here too, so the service is never called without a path.
            if (fileSettings == null || string.IsNullOrEmpty(fileSettings.FilePath))
            {
                return DataFetchResult.Fail("Configurações de arquivo local não encontradas");
            }

            // The enum value is lowercased for the service, so a value named Csv becomes "csv". A
            // null FileType defaults to "csv".
            var fileType = fileSettings.FileType?.ToString()?.ToLower() ?? "csv";
            var sheetId = request.Cube?.GeneralBusinessIntegratorCubeSheet?.SheetId;

            // Montar dicionário de tipos de campo para conversão
            var fieldTypes = new Dictionary<string, FieldValueType>();
            // A cube with no field list gives an empty map, and the file is still read.
            foreach (var field in request.Cube?.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>())
            {
                // Only selected fields with a name and a declared FieldValueType get an entry.
                // Other fields are left to the service's own handling.
                if (field.IsSelected && !string.IsNullOrEmpty(field.Name))
                {
                    if (field.FieldValueType.HasValue)
                    {
                        // Primeiro normalizar o nome do campo para corresponder ao que será lido do arquivo
                        var normalizedFieldName = FieldNormalizer.NormalizeFieldName(field.Name);
                        // Indexer assignment means two names that normalize to the same key keep
                        // the type of whichever comes last.
                        fieldTypes[normalizedFieldName] = field.FieldValueType.Value;
                    }
                }
            }

            // Ler arquivo
            var result = await _localFileService.ReadFileAsync(
                fileSettings.FilePath,
                fileType,
                sheetId,
                fieldTypes,
                request.Options?.LimitDataCount,
                request.Cube?.GeneralBusinessIntegratorCubeSheet?.StartCell);

            if (!result.Success)
            {
                return DataFetchResult.Fail(result.Error ?? "Erro ao ler arquivo local");
            }

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogDebug("Arquivo local lido: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
                result.Rows.Count, result.Fields.Count, elapsed);

            // Unlike the Google Sheets fetcher, FromCache is left at its default here.
            return new DataFetchResult
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                TimeToGetData = elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do arquivo local");
            return DataFetchResult.Fail($"Erro ao processar arquivo local: {ex.Message}");
        }
    }

    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var fileSettings = request.Profile?.LocalFileConnectionSettings;
        var filePath = fileSettings?.FilePath;

        // Obter last modified time do arquivo para invalidação de cache
        FileInfo? fileInfo = !string.IsNullOrEmpty(filePath) && File.Exists(filePath)
            ? new FileInfo(filePath)
            : null;

        return CacheKeyGenerator.GenerateKey(new
        {
            Type = ConnectionType.ToString(),
            FilePath = filePath,
            FileType = fileSettings?.FileType?.ToString(),
            SheetId = request.Cube?.GeneralBusinessIntegratorCubeSheet?.SheetId,
            LastModified = fileInfo?.LastWriteTimeUtc,
            FileSize = fileInfo?.Length,
            LimitDataCount = request.Options?.LimitDataCount,
            ProfileId = request.Profile?.Id,
            Fields = request.Cube?.GeneralBusinessIntegratorCubeFields
                ?.Where(f => f.IsSelected)
                .OrderBy(f => f.Name)
                .Select(f => new { f.Name, f.FieldValueType })
                .ToList()
        });
    }

    /// <summary>
    /// 300,000 ms = 5 × 60 × 1000, which is five minutes.
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // Arquivos locais têm cache mais curto que APIs
        return 300000; // 5 minutos
    }
}
