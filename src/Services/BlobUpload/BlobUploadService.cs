/*
 * Obtains an upload URL and blob key from an external HTTP API, writes rows as gzip-framed JSON
 * Lines to a temporary file, uploads that file to the URL, and separately asks the same API to
 * schedule processing for a project. The caller connects the steps by passing the URL returned by
 * GetBlobSasUrlAsync into UploadDataAsync. The methods share only the injected client factory and
 * logger. Failures come back as return values instead of exceptions: an Error string, a result
 * with Success false, or false.
 */
using System.IO.Compression;
using System.Net.Http;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeasureApi.Models;

namespace MeasureApi.Services.BlobUpload;

/// <summary>
/// Serviço para upload de dados para Azure Blob Storage
/// </summary>
public class BlobUploadService : IBlobUploadService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BlobUploadService> _logger;

    public BlobUploadService(
        IHttpClientFactory httpClientFactory,
        ILogger<BlobUploadService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Obtém URL SAS para upload no blob usando API externa
    /// </summary>
    public async Task<(string? SasUrl, string? BlobKey, string? Error)> GetBlobSasUrlAsync(
        int companyId, int cubeId, int projectId, string authToken, string baseUrl)
    {
        try
        {
            var apiClient = _httpClientFactory.CreateClient("ApiClient");
            
            // The anonymous object serializes with these property names as written, e.g.
            // {"CompanyId":3,"CubeId":7,"ProjectId":12}.
            var requestBody = new
            {
                CompanyId = companyId,
                CubeId = cubeId,
                ProjectId = projectId
            };

            var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/services/app/generalBusinessIntegrator/GenerateAzureForCubeBlobKey")
            {
                Content = new StringContent(JsonConvert.SerializeObject(requestBody), System.Text.Encoding.UTF8, "application/json")
            };
            // The token is set on this request, not on the named client, so concurrent calls with
            // different tokens keep their own headers.
            request.Headers.Add("Authorization", $"Bearer {authToken}");

            var response = await apiClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Erro ao obter URL SAS: HTTP {StatusCode} - {Error}", 
                    response.StatusCode, errorContent);
                // On failure the URL comes back as an empty string and the key as null, so callers
                // must test Error rather than checking SasUrl for null.
                return (string.Empty, null, $"HTTP {response.StatusCode}: {errorContent}");
            }

            var content = await response.Content.ReadAsStringAsync();
            var sasResponse = JsonConvert.DeserializeObject<BlobSasUrlResponse>(content);

            // Handles both a body that deserializes to null and a body with no Result object.
            if (sasResponse?.Result == null)
            {
                return (string.Empty, null, "Resposta inválida do servidor");
            }

            // Only this path leaves Error null; the URL and key are passed on exactly as the
            // server sent them.
            return (sasResponse.Result.BlobUrl, sasResponse.Result.BlobKey, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao obter URL SAS para cubo {CubeId}", cubeId);
            return (string.Empty, null, ex.Message);
        }
    }

    /// <summary>
    /// Faz upload de dados para Azure Blob Storage usando URL SAS
    /// </summary>
    public async Task<BlobUploadResult> UploadDataAsync(string sasUrl, List<Dictionary<string, object>> data)
    {
        // A null list fails at the Count call before any file exists, and a malformed URL fails at
        // the Uri constructor after the file is written; both end here as Success false with the
        // exception message.
        try
        {
            _logger.LogInformation("Iniciando upload de {RowCount} linhas para Azure Blob", data.Count);

            // Converter dados para JSON e comprimir para arquivo temporário
            var tempFilePath = Path.Combine(Path.GetTempPath(), $"cube_data_{Guid.NewGuid()}.json.gz");

            // The file stream is declared inside this block, so it is disposed when the block ends
            // and before the finally runs, which lets the delete succeed. A failed delete is only
            // logged and does not change the returned result.
            try
            {
                // Comprimir dados para arquivo temporário (NoCompression = 0)
                await CompressDataToFileAsync(data, tempFilePath);

                // Criar cliente do blob usando URL SAS
                var blobClient = new BlobClient(new Uri(sasUrl));

                // Fazer upload do arquivo comprimido
                await using var fileStream = File.OpenRead(tempFilePath);
                
                // Overwrite = true permite sobrescrever o blob existente
                await blobClient.UploadAsync(fileStream, overwrite: true);

                _logger.LogInformation("Upload concluído com sucesso");
                return new BlobUploadResult { Success = true };
            }
            finally
            {
                // Limpar arquivo temporário
                if (File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Falha ao remover arquivo temporário: {Path}", tempFilePath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao fazer upload para Azure Blob");
            return new BlobUploadResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Notifica API sobre conclusão do processamento
    /// </summary>
    public async Task<bool> NotifyConnectorJobProcessAsync(int projectId, string authToken, string baseUrl)
    {
        try
        {
            var apiClient = _httpClientFactory.CreateClient("ApiClient");
            
            // API espera ProjectId dentro de um objeto anônimo
            var requestBody = new
            {
                ProjectId = projectId
            };

            var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/services/app/generalBusinessIntegrator/ScheduleConnectorJobProcess")
            {
                Content = new StringContent(JsonConvert.SerializeObject(requestBody), System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Authorization", $"Bearer {authToken}");

            var response = await apiClient.SendAsync(request);

            // A non-success status is logged as a warning and an exception as an error, but the
            // caller gets false in both cases.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Erro ao notificar processamento do conector {ProjectId}: {Error}", 
                    projectId, errorContent);
                return false;
            }

            _logger.LogInformation("Notificação de processamento enviada para projeto {ProjectId}", projectId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao notificar processamento do conector {ProjectId}", projectId);
            return false;
        }
    }

    /// <summary>
    /// Comprime dados (JSON) e grava em arquivo gzip
    /// </summary>
    private async Task CompressDataToFileAsync(List<Dictionary<string, object>> data, string outputPath)
    {
        // The three streams are disposed in reverse order when the method returns: the writer
        // flushes into the gzip stream, the gzip stream writes its footer, and then the file
        // closes. The file is therefore complete before UploadDataAsync opens it.
        await using var outputFile = File.Create(outputPath);
        // NoCompression still writes gzip framing, but the deflate blocks are stored, so the file
        // is about the size of the JSON text plus headers.
        await using var gzipStream = new GZipStream(outputFile, CompressionLevel.NoCompression);
        await using var writer = new StreamWriter(gzipStream, System.Text.Encoding.UTF8);

        // Escrever dados processado como JSON Lines (um JSON por linha)
        foreach (var rowDict in data)
        {
            // Each row is serialized separately onto its own line: rows {"a":1} and {"a":2} give
            // two lines. An empty list yields a gzip file with no lines.
            var jsonLine = JsonConvert.SerializeObject(rowDict);
            await writer.WriteLineAsync(jsonLine);
        }
    }
}

/// <summary>
/// Resultado do upload para Blob
/// </summary>
public class BlobUploadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// UploadDataAsync never sets this; it fills only Success and Error.
    /// </summary>
    public string? BlobKey { get; set; }
}
