/*
 * Sends a batch of cubes: each cube's rows are fetched by a fetcher chosen from its connection
 * type, processed against the cube's field definitions, optionally joined with rows from related
 * cubes, and uploaded to a URL obtained per cube. SendCubesDataAsync drives the batch. It clears
 * the pre-request token cache, authenticates each pre-request profile once, sends the API cubes
 * and then the other cubes one at a time, and finally notifies each project involved.
 * SendSingleCubeDataAsync turns its failures into a result with Success false, so one failing cube
 * does not stop the others. FetchCubeDataAsync is shared by main and related cubes.
 */
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using MeasureApi.Services.BlobUpload;
using MeasureApi.Services.Api;
using MeasureApi.Models;

namespace MeasureApi.Services.SendData
{
    public class SendDataService : ISendDataService
    {
        private readonly IDataFetcherFactory _fetcherFactory;
        private readonly IFieldProcessor _fieldProcessor;
        private readonly IRelationshipJoiner _relationshipJoiner;
        private readonly IBlobUploadService _blobUploadService;
        private readonly IPreRequestAuthService _preRequestAuthService;
        private readonly ILogger<SendDataService> _logger;

        public SendDataService(
            IDataFetcherFactory fetcherFactory,
            IFieldProcessor fieldProcessor,
            IRelationshipJoiner relationshipJoiner,
            IBlobUploadService blobUploadService,
            IPreRequestAuthService preRequestAuthService,
            ILogger<SendDataService> logger)
        {
            _fetcherFactory = fetcherFactory;
            _fieldProcessor = fieldProcessor;
            _relationshipJoiner = relationshipJoiner;
            _blobUploadService = blobUploadService;
            _preRequestAuthService = preRequestAuthService;
            _logger = logger;
        }

        /// <summary>
        /// results and projectIds fill up across both send loops. If a later step throws, the catch
        /// still returns the results gathered up to that point.
        /// </summary>
        public async Task<SendCubeDataResponse> SendCubesDataAsync(SendCubeDataRequest request)
        {
            var startTime = DateTime.UtcNow;
            var results = new List<CubeSendResult>();
            var projectIds = new HashSet<int>();

            try
            {
                // A null or empty cube list returns right away. In that case the token cache is
                // not cleared, no upload happens and no project is notified.
                if (request.Cubes == null || request.Cubes.Count == 0)
                {
                    return new SendCubeDataResponse
                    {
                        Success = false,
                        Error = "Nenhum cubo para enviar"
                    };
                }

                _logger.LogInformation("Iniciando envio de {Count} cubos", request.Cubes.Count);

                // A cube whose Profile is null lands in nonApiCubes, because null compared with
                // API is "not equal". Such a cube then fails inside SendSingleCubeDataAsync.
                var apiCubes = request.Cubes.Where(c => c.Profile?.ConnectionType == ConnectionType.API).ToList();
                var nonApiCubes = request.Cubes.Where(c => c.Profile?.ConnectionType != ConnectionType.API).ToList();

                // Clear pre-request token cache for new profiles
                _preRequestAuthService.ClearCache();

                // Execute pre-request authentication for cubes with PreRequest auth type
                var preRequestTokens = new Dictionary<string, string>();
                // Only cubes whose authentication type is PreRequest are kept here. Profiles
                // without an Id all collapse into "default", and only the first entry of each
                // group supplies the authentication settings. For example, two such profiles
                // without an Id run a single pre-request.
                var preRequestProfiles = apiCubes
                    .Where(c => c.Profile?.ApiConnectionSettings?.GlobalApiSettings?.Authentication?.Type == AuthenticationType.PreRequest)
                    .Select(c => new { ProfileId = c.Profile!.Id ?? "default", Auth = c.Profile!.ApiConnectionSettings!.GlobalApiSettings!.Authentication! })
                    .GroupBy(x => x.ProfileId)
                    .Select(g => g.First());

                // Pre-requests run one after another. A failure is only logged, and cubes of that
                // profile are still sent, with a null token.
                foreach (var profile in preRequestProfiles)
                {
                    var preRequestResult = await _preRequestAuthService.ExecutePreRequestAsync(profile.ProfileId, profile.Auth);
                    if (preRequestResult.Success && !string.IsNullOrEmpty(preRequestResult.Token))
                    {
                        preRequestTokens[profile.ProfileId] = preRequestResult.Token;
                        _logger.LogInformation("Pre-request auth successful for profile {ProfileId}", profile.ProfileId);
                    }
                    else
                    {
                        _logger.LogWarning("Pre-request auth failed for profile {ProfileId}: {Error}", 
                            profile.ProfileId, preRequestResult.Error);
                    }
                }

                // API cubes are sent before non-API cubes. Each send is awaited, so cubes are
                // processed strictly in sequence.
                foreach (var cubeToSend in apiCubes)
                {
                    var profileId = cubeToSend.Profile?.Id ?? "default";
                    // Yields null when the profile is not PreRequest or its authentication failed.
                    var preRequestToken = preRequestTokens.GetValueOrDefault(profileId);
                    
                    var result = await SendSingleCubeDataAsync(
                        cubeToSend, 
                        request.AuthToken, 
                        request.BaseUrl, 
                        request.IsScheduled, 
                        request.ApiConfig,
                        preRequestToken);

                    results.Add(result);
                    // The project is recorded whether or not the cube succeeded, so its project is
                    // notified even when all of its cubes failed.
                    projectIds.Add(cubeToSend.ProjectId);
                }

                // Non-API cubes never receive a pre-request token; the optional parameter stays
                // null.
                foreach (var cubeToSend in nonApiCubes)
                {
                    var result = await SendSingleCubeDataAsync(
                        cubeToSend,
                        request.AuthToken,
                        request.BaseUrl,
                        request.IsScheduled,
                        request.ApiConfig);

                    results.Add(result);
                    projectIds.Add(cubeToSend.ProjectId);
                }

                // Runs once per distinct ProjectId, after every cube has been attempted. An
                // exception here jumps to the catch, which reports a critical error while still
                // returning all cube results.
                foreach (var projectId in projectIds)
                {
                    await _blobUploadService.NotifyConnectorJobProcessAsync(projectId, request.AuthToken, request.BaseUrl);
                }

                var totalTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
                // With three cubes where one fails, Success is false and Error is set, but Results
                // still lists all three outcomes.
                var allSuccess = results.All(r => r.Success);

                return new SendCubeDataResponse
                {
                    Success = allSuccess,
                    Results = results,
                    TotalTimeMs = totalTime,
                    Error = allSuccess ? null : "Alguns cubos falharam no envio"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro crítico ao enviar cubos");
                return new SendCubeDataResponse
                {
                    Success = false,
                    Error = "Erro crítico: " + ex.Message,
                    Results = results,
                    TotalTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
                };
            }
        }

        /// <summary>
        /// Runs fetch, optional relationship join, upload URL request and upload, stopping at the
        /// first failure. Every failure path, thrown exceptions included, returns a CubeSendResult
        /// instead of propagating.
        /// </summary>
        public async Task<CubeSendResult> SendSingleCubeDataAsync(
            CubeToSendDto cubeToSend, 
            string authToken, 
            string baseUrl,
            bool isScheduled,
            ApiConfig apiConfig,
            string? preRequestToken = null)
        {
            var startTime = DateTime.UtcNow;
            var cube = cubeToSend.Cube;
            // A missing cube reports Id -1 and name "Unknown", and missing IntegrationOptions
            // reports company 0. This lets even the error result identify what was attempted.
            var cubeId = cube?.Id ?? -1;
            var cubeName = cube?.Name ?? "Unknown";
            var companyId = cubeToSend.IntegrationOptions?.CompanyId ?? 0;

            try
            {
                _logger.LogInformation("Processando cubo {CubeId} - {CubeName} para empresa {CompanyId}", 
                    cubeId, cubeName, companyId);

                if (cube == null || cubeToSend.Profile == null)
                {
                    return CreateErrorResult(cubeId, cubeName, companyId, startTime, "Cubo ou perfil de conexão não informado");
                }

                // preRequestToken is only ever non-null for API cubes coming from
                // SendCubesDataAsync.
                var (success, rawData, error) = await FetchCubeDataAsync(cubeToSend, apiConfig, preRequestToken);
                if (!success)
                {
                    return CreateErrorResult(cubeId, cubeName, companyId, startTime, error ?? "Erro ao buscar dados");
                }

                // FetchCubeDataAsync returns non-null data whenever success is true, which
                // justifies the null-forgiving operator.
                rawData = rawData!;

                // If no related cube could be fetched, the main rows are uploaded without any
                // join.
                if (cubeToSend.CubesWithRelationship != null && cubeToSend.CubesWithRelationship.Count > 0)
                {
                    var relatedCubesData = await FetchRelatedCubesDataAsync(cubeToSend, apiConfig);
                    if (relatedCubesData.Count > 0)
                    {
                        // The join rules are derived from the main cube's field list together with
                        // the relationship map, and JoinCubeData then replaces rawData with the
                        // joined rows.
                        var relationshipsInfo = _relationshipJoiner.ProcessRelationships(
                            cube!.GeneralBusinessIntegratorCubeFields,
                            cubeToSend.CubesWithRelationship);

                        rawData = _relationshipJoiner.JoinCubeData(rawData, relatedCubesData, relationshipsInfo);
                    }
                }

                // Only the URL and the error are used. A non-empty error stops the cube before any
                // upload.
                var (uploadUrl, _, uploadError) = await _blobUploadService.GetBlobSasUrlAsync(
                    companyId, cubeId, cubeToSend.ProjectId, authToken, baseUrl);

                if (!string.IsNullOrEmpty(uploadError))
                {
                    return CreateErrorResult(cubeId, cubeName, companyId, startTime, "Erro ao obter URL de upload: " + uploadError);
                }

                var uploadResult = await _blobUploadService.UploadDataAsync(uploadUrl!, rawData);

                if (!uploadResult.Success)
                {
                    return CreateErrorResult(cubeId, cubeName, companyId, startTime, "Erro no upload: " + uploadResult.Error);
                }

                var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                _logger.LogInformation("Cubo {CubeId} enviado com sucesso: {RowCount} linhas em {Elapsed}ms", 
                    cubeId, rawData!.Count, elapsed);

                return new CubeSendResult
                {
                    CubeId = cubeId,
                    CubeName = cubeName,
                    CompanyId = companyId,
                    Success = true,
                    RowCount = rawData!.Count,
                    ProcessingTimeMs = elapsed
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar cubo {CubeId}", cubeId);
                return CreateErrorResult(cubeId, cubeName, companyId, startTime, ex.Message);
            }
        }

        /// <summary>
        /// Contract: success true means data is non-null and error null; success false means data
        /// is null and error describes the cause. Exceptions are caught and reported as failures.
        /// </summary>
        private async Task<(bool success, List<Dictionary<string, object>>? data, string? error)> FetchCubeDataAsync(
            CubeToSendDto cubeToSend, 
            ApiConfig apiConfig,
            string? preRequestToken = null)
        {
            try
            {
                var profile = cubeToSend.Profile;
                // Covers both a null profile and a profile with no connection type.
                if (profile?.ConnectionType == null)
                {
                    return (false, null, "Tipo de conexão não informado");
                }

                // The factory may return null for a type it has no fetcher for, which is reported
                // as unsupported.
                var fetcher = _fetcherFactory.GetFetcher(profile.ConnectionType.Value);
                if (fetcher == null)
                {
                    return (false, null, $"Tipo de conexão não suportado: {profile.ConnectionType}");
                }

                // ForceRefresh is always true here.
                var request = new CubeProcessRequest
                {
                    Cube = cubeToSend.Cube,
                    Profile = profile,
                    Options = new ProcessingOptions
                    {
                        ForceRefresh = true,
                        GoogleSheetsTokens = cubeToSend.GoogleSheetsTokens
                    },
                    ApiConfig = apiConfig,
                    PreRequestToken = preRequestToken
                };

                var result = await fetcher.FetchAsync(request);

                if (!result.Success)
                {
                    return (false, null, result.Error);
                }

                // The fetcher's separate fields and rows become one dictionary per row before
                // field processing. A cube without field definitions is processed against an empty
                // list; Cube is non-null here because both callers check it first.
                var processedRows = _fieldProcessor.ProcessRows(
                    FieldNormalizer.ConvertRowsToDictionaries(result.Fields, result.Rows),
                    cubeToSend.Cube!.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>());

                // Rows whose values are all null are dropped. For example, {a: null, b: null} is
                // removed while {a: null, b: 1} is kept.
                var rawData = processedRows.Rows
                    .Where(row => row.Values.Any(v => v != null))
                    .ToList();

                return (true, rawData, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar dados do cubo {CubeId}", cubeToSend.Cube?.Id);
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// The result is keyed by the related cube's numeric Id. The string keys of
        /// CubesWithRelationship are not used.
        /// </summary>
        private async Task<Dictionary<int, List<Dictionary<string, object>>>> FetchRelatedCubesDataAsync(
            CubeToSendDto cubeToSend, 
            ApiConfig apiConfig)
        {
            var result = new Dictionary<int, List<Dictionary<string, object>>>();

            foreach (var kvp in cubeToSend.CubesWithRelationship ?? new Dictionary<string, RelationshipCubeWithProfile>())
            {
                var (_, relatedCube) = kvp;
                var cube = relatedCube.Cube;
                var profile = relatedCube.Profile;
                
                // Entries without a cube Id or a profile are skipped silently.
                if (cube?.Id == null || profile == null) continue;
                
                var cubeId = cube.Id.Value;

                try
                {
                    // Related cubes are fetched without a pre-request token or integration
                    // options; only their own Google Sheets credential is forwarded.
                    var cubeToFetch = new CubeToSendDto
                    {
                        Cube = cube,
                        Profile = profile,
                        GoogleSheetsTokens = relatedCube.GoogleSheetsCredential?.Credential
                    };

                    var (success, data, error) = await FetchCubeDataAsync(cubeToFetch, apiConfig);

                    if (success && data != null)
                    {
                        // If two entries point to the same cube Id, the later one overwrites the
                        // earlier data.
                        result[cubeId] = data;
                    }
                    else
                    {
                        // Como no processamento, o cubo principal segue sem os dados deste cubo
                        _logger.LogWarning("Erro ao buscar cubo relacionado {CubeId}: {Error}", cubeId, error);
                    }
                }
                catch (Exception ex)
                {
                    // FetchCubeDataAsync already catches its own errors, so this mainly guards
                    // building the request object. Either way, the cube is left out of the result.
                    _logger.LogWarning(ex, "Erro ao buscar cubo relacionado {CubeId}", cubeId);
                }
            }

            return result;
        }

        /// <summary>
        /// Elapsed time is measured from the caller's startTime, so it covers every step done
        /// before the failure.
        /// </summary>
        private CubeSendResult CreateErrorResult(int cubeId, string cubeName, int companyId, DateTime startTime, string error)
        {
            return new CubeSendResult
            {
                CubeId = cubeId,
                CubeName = cubeName,
                CompanyId = companyId,
                Success = false,
                Error = error,
                ProcessingTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
            };
        }
    }
}
