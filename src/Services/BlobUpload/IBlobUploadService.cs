using MeasureApi.Models;

namespace MeasureApi.Services.BlobUpload;

/// <summary>
/// Interface para serviço de upload de blobs
/// </summary>
public interface IBlobUploadService
{
    /// <summary>
    /// Obtém uma URL SAS do storage usando o TelviRixApi
    /// </summary>
    /// <param name="companyId">Company ID obtido do token JWT</param>
    /// <param name="cubeId">ID do cubo</param>
    /// <param name="projectId">Project ID</param>
    /// <param name="authToken">Token JWT para autenticação (Bearer)</param>
    /// <param name="baseUrl">URL base da API (opcional)</param>
    /// <returns>Tupla com (SasUrl, BlobKey, Error)</returns>
    Task<(string? SasUrl, string? BlobKey, string? Error)> GetBlobSasUrlAsync(
        int companyId,
        int cubeId,
        int projectId,
        string authToken,
        string? baseUrl);

    /// <summary>
    /// Faz upload de dados para o blob usando URL SAS
    /// </summary>
    /// <param name="sasUrl">URL SAS completa obtida do endpoint</param>
    /// <param name="data">Lista completa de dados a serem serializados e enviados</param>
    /// <returns>Tupla com resultado do upload</returns>
    Task<BlobUploadResult> UploadDataAsync(string sasUrl, List<Dictionary<string, object?>> data);

    /// <summary>
    /// Executa o processo após o upload sendo executado pelo serviço
    /// </summary>
    /// <param name="projectId">Id do projeto</param>
    /// <param name="authToken">Token JWT para autenticação (Bearer)</param>
    /// <param name="baseUrl">URL base da API (opcional)</param>
    /// <returns>Resultado da execução do processo</returns>
    Task<bool> NotifyConnectorJobProcessAsync(
        int projectId,
        string authToken,
        string? baseUrl);
}
