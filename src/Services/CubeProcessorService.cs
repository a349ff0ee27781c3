/*
 * Turns a cube request into a processed response in a fixed order. It resolves a pre-request auth
 * token if one is needed and picks a fetcher from the profile's connection type. It then loads
 * each related cube's rows, fetches the main cube's data, and passes both to the processing
 * pipeline. Failures on the main path come back as a failed response carrying the cube id, not as
 * exceptions. Related cubes fail one at a time without stopping the main cube. The batch entry
 * point runs many requests at once, capped by a semaphore whose limit comes from configuration.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using MeasureApi.Services.Api;

namespace MeasureApi.Services;

public class CubeProcessorService : ICubeProcessorService
{
    private readonly IDataFetcherFactory _fetcherFactory;
    private readonly ICubeProcessingPipeline _pipeline;
    private readonly IFieldProcessor _fieldProcessor;
    private readonly IConfiguration _configuration;
    private readonly IPreRequestAuthService _preRequestAuthService;
    private readonly ILogger<CubeProcessorService> _logger;

    /// <summary>
    /// Related cubes are loaded only while the current depth is below this limit.
    /// </summary>
    private const int MaxRecursionDepth = 5;

    public CubeProcessorService(
        IDataFetcherFactory fetcherFactory,
        ICubeProcessingPipeline pipeline,
        IFieldProcessor fieldProcessor,
        IConfiguration configuration,
        IPreRequestAuthService preRequestAuthService,
        ILogger<CubeProcessorService> logger)
    {
        _fetcherFactory = fetcherFactory;
        _pipeline = pipeline;
        _fieldProcessor = fieldProcessor;
        _configuration = configuration;
        _preRequestAuthService = preRequestAuthService;
        _logger = logger;
    }

    public async Task<CubeProcessResponse> ProcessCubeAsync(CubeProcessRequest request)
    {
        // Public calls always start at depth zero.
        return await ProcessCubeInternalAsync(request, 0);
    }

    private async Task<CubeProcessResponse> ProcessCubeInternalAsync(CubeProcessRequest request, int depth)
    {
        // Captured before any auth or fetching, so the logged elapsed time includes pre-request
        // calls and related-cube loading.
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Iniciando processamento do cubo {CubeId} - {CubeName} - Tipo: {Type} - Profundidade: {Depth}",
                request.Cube?.Id, request.Cube?.Name, request.Profile?.ConnectionType, depth);

            // 0. Pre-request token handling - execute pre-request if needed
            if (string.IsNullOrEmpty(request.PreRequestToken) &&
                request.Profile?.ApiConnectionSettings?.GlobalApiSettings?.Authentication?.Type == Models.AuthenticationType.PreRequest)
            {
                // Runs only when the caller supplied no token and the profile's auth type is
                // PreRequest. A missing profile id falls back to "default" so the auth service
                // still gets a key.
                var profileId = request.Profile?.Id ?? "default";
                // Getting here means the chain above matched PreRequest, so every link in it is
                // non-null.
                var authConfig = request.Profile.ApiConnectionSettings.GlobalApiSettings.Authentication!;

                var preRequestResult = await _preRequestAuthService.ExecutePreRequestAsync(profileId, authConfig);
                if (preRequestResult.Success && !string.IsNullOrEmpty(preRequestResult.Token))
                {
                    // The token is written onto the request itself, so the fetcher and the
                    // related-cube loop below can read it.
                    request.PreRequestToken = preRequestResult.Token;
                    _logger.LogInformation("Pre-request auth successful for profile {ProfileId}", profileId);
                }
                else
                {
                    // A failed pre-request only logs; processing goes on without a token and
                    // leaves the fetch to succeed or fail on its own.
                    _logger.LogWarning("Pre-request auth failed for profile {ProfileId}: {Error}", profileId, preRequestResult.Error);
                }
            }

            // 1. Selecionar Fetcher usando o Factory
            var connectionType = request.Profile?.ConnectionType;
            // Checked before any fetch, so a request with no connection type never reaches the
            // factory.
            if (connectionType == null)
            {
                return CreateErrorResponse(request.Cube?.Id, "Tipo de conexão não informado");
            }

            var fetcher = _fetcherFactory.GetFetcher(connectionType.Value);
            // The factory returns null for connection types it has no fetcher for, and this is
            // reported as a failed response.
            if (fetcher == null)
            {
                return CreateErrorResponse(request.Cube?.Id, $"Tipo de conexão não suportado: {connectionType}");
            }

            // 1.1 Processar cubos relacionados se existirem
            Dictionary<int, List<Dictionary<string, object>>>? relatedCubesData = null;
            // Related cubes are loaded before the main fetch so their rows can go to the pipeline.
            // When there are none, or the depth limit is reached, relatedCubesData stays null.
            if (request.CubesWithRelationship != null && request.CubesWithRelationship.Count > 0 && depth < MaxRecursionDepth)
            {
                relatedCubesData = await ProcessRelatedCubesAsync(request, depth);
            }

            // 2. Buscar dados usando o fetcher específico
            var dataResult = await fetcher.FetchAsync(request);
            if (!dataResult.Success)
            {
                // Uses the fetcher's own error text, or a generic message when it gives none.
                return CreateErrorResponse(request.Cube?.Id, dataResult.Error ?? "Erro ao buscar dados");
            }

            // 3. Processar usando o pipeline
            var response = await _pipeline.ProcessAsync(request, dataResult, relatedCubesData);

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogInformation("Cubo {CubeId} processado em {Elapsed}ms", request.Cube?.Id, elapsed);

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao processar cubo {CubeId}", request.Cube?.Id);
            // Any exception in the steps above ends as a failed response with the exception
            // message, so callers and the batch path get a result, not a throw.
            return CreateErrorResponse(request.Cube?.Id, ex.Message);
        }
    }

    /// <summary>
    /// Builds a map from related cube id to processed rows, one cube at a time. Each related
    /// request copies filters, week start, force refresh, DB path and API config from the parent.
    /// It takes Google Sheets credentials from its own entry and sets CubesWithRelationship to
    /// null, so no nested relationships are followed. Any problem with one entry skips only that
    /// cube, and its id is then just missing from the map.
    /// </summary>
    private async Task<Dictionary<int, List<Dictionary<string, object>>>> ProcessRelatedCubesAsync(CubeProcessRequest request, int currentDepth)
    {
        var result = new Dictionary<int, List<Dictionary<string, object>>>();

        if (request.CubesWithRelationship == null)
        {
            return result;
        }

        foreach (var (key, cubeWithProfile) in request.CubesWithRelationship)
        {
            var cube = cubeWithProfile.Cube;
            var profileConn = cubeWithProfile.Profile;

            if (cube == null || cube.Id == null || profileConn == null)
            {
                // The dictionary key is used only for this log; results are keyed by the cube's
                // own id.
                _logger.LogWarning("Cubo relacionado inválido: {Key}", key);
                continue;
            }

            var cubeId = cube.Id.Value;

            _logger.LogInformation("Processando cubo relacionado {CubeId} - {CubeName}", cubeId, cube.Name);

            try
            {
                // Lookup pre-request token for this related cube's profile
                string? preRequestToken = null;
                var authConfig = profileConn.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
                if (authConfig?.Type == Models.AuthenticationType.PreRequest)
                {
                    var profileId = profileConn.Id ?? "default";
                    // Both sides fall back to "default", so a parent and related profile that
                    // share an id, or that both lack one, reuse the parent token. For example,
                    // parent "p1" with a token and related "p1" need no second pre-request call.
                    if (profileId == (request.Profile?.Id ?? "default") && !string.IsNullOrEmpty(request.PreRequestToken))
                    {
                        // Reuse the parent request's pre-request token if same profile
                        preRequestToken = request.PreRequestToken;
                    }
                    else
                    {
                        // Execute pre-request for this related profile
                        var preRequestResult = await _preRequestAuthService.ExecutePreRequestAsync(profileId, authConfig);
                        if (preRequestResult.Success && !string.IsNullOrEmpty(preRequestResult.Token))
                        {
                            preRequestToken = preRequestResult.Token;
                        }
                        else
                        {
                            // As with the main cube, a failed pre-request leaves the token null
                            // and the fetch still runs.
                            _logger.LogWarning("Pre-request auth failed for related cube profile {ProfileId}: {Error}", profileId, preRequestResult.Error);
                        }
                    }
                }

                // Criar request para o cubo relacionado
                var cubeRequest = new CubeProcessRequest
                {
                    Cube = cube,
                    Profile = profileConn,
                    FilteringData = request.FilteringData,
                    WeekStartDay = request.WeekStartDay,
                    Options = new ProcessingOptions
                    {
                        GetMeasurePreviewData = false,  // Não precisa de preview em cubos relacionados
                        DoNotSendCubeRawData = false, // Precisa de dados raw para processar
                        ForceRefresh = request.Options?.ForceRefresh ?? false,
                        DbPath = request.Options?.DbPath,
                        GoogleSheetsTokens = cubeWithProfile.GoogleSheetsCredential?.Credential
                    },
                    ApiConfig = request.ApiConfig,
                    PreRequestToken = preRequestToken,
                    CubesWithRelationship = null // Não processar relacionamentos aninhados (evitar recursão infinita)
                };

                // Selecionar fetcher do perfil
                var conType = profileConn.ConnectionType;
                // Missing or unsupported connection types skip this cube and move to the next
                // entry.
                if (conType == null)
                {
                    _logger.LogWarning("Tipo de conexão não informado para cubo relacionado {CubeId}", cubeId);
                    continue;
                }

                var relatedFetcher = _fetcherFactory.GetFetcher(conType.Value);
                if (relatedFetcher == null)
                {
                    _logger.LogWarning("Tipo de conexão não suportado para cubo relacionado {CubeId}: {Type}", cubeId, conType);
                    continue;
                }

                // Buscar dados
                var dataResult = await relatedFetcher.FetchAsync(cubeRequest);
                if (!dataResult.Success)
                {
                    _logger.LogWarning("Erro ao buscar dados do cubo relacionado {CubeId}: {Error}", cubeId, dataResult.Error);
                    continue;
                }

                // Converter para dictionaries e processar campos
                var rawRows = FieldNormalizer.ConvertRowsToDictionaries(dataResult.Fields, dataResult.Rows);
                var processed = _fieldProcessor.ProcessRows(
                    rawRows,
                    cube.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>());

                // Two entries with the same cube id resolve to the later one, because the
                // assignment overwrites.
                result[cubeId] = processed.Rows;

                _logger.LogInformation("Cubo relacionado {CubeId} processado: {RowCount} linhas", cubeId, processed.Rows.Count);
            }
            catch (Exception ex)
            {
                // The exception is logged and the loop continues with the next related cube.
                _logger.LogError(ex, "Erro ao processar cubo relacionado {CubeId}", cubeId);
            }
        }

        return result;
    }

    public async Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(List<CubeProcessRequest> requests)
    {
        // Falls back to 3 when the key is absent.
        var maxConcurrency = _configuration.GetValue<int>("CubeProcessor:MaxConcurrentProcessing", 3);
        
        _logger.LogInformation("Processando {Count} cubos com concorrência máxima de {MaxConcurrency}", 
            requests.Count, maxConcurrency);

        // Initial and maximum counts are both the limit, so with 10 requests and a limit of 3, at
        // most 3 cubes process at once. A limit of zero or less makes this constructor throw.
        var semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        // Select is lazy; each lambda starts when Task.WhenAll enumerates the sequence, and each
        // one waits for a slot first.
        var tasks = requests.Select(async request =>
        {
            await semaphore.WaitAsync();
            try
            {
                return await ProcessCubeAsync(request);
            }
            finally
            {
                // Released in finally so a slot is returned even if processing throws.
                semaphore.Release();
            }
        });

        // WhenAll keeps input order, so results[i] answers requests[i].
        var results = await Task.WhenAll(tasks);
        return results.ToList();
    }

    /// <summary>
    /// A request with no cube id gets -1 here, which keeps the response's id non-nullable.
    /// </summary>
    private CubeProcessResponse CreateErrorResponse(int? cubeId, string error)
    {
        return new CubeProcessResponse
        {
            CubeId = cubeId ?? -1,
            Success = false,
            Error = error
        };
    }
}
