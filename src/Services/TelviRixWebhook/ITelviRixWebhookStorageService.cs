namespace MeasureApi.Services.TelviRixWebhook;

/// <summary>
/// Interface para serviço de storage de webhook do TelviRix.
/// </summary>
public interface ITelviRixWebhookStorageService
{
    /// <summary>
    /// Lista todos os arquivos JSON de webhook para um cubo específico.
    /// </summary>
    Task<List<string>> ListWebhookFilesAsync(int tenantId, int projectId, int cubeId);

    /// <summary>
    /// Download de um arquivo específico pelo nome (ou caminho se nameIsFullPath=true).
    /// </summary>
    Task<string?> DownloadWebhookFileAsync(int tenantId, int projectId, int cubeId, string blobName);

    /// <summary>
    /// Download do JSON mais recente disponível para o cubo.
    /// </summary>
    Task<string?> DownloadLatestWebhookFileAsync(int tenantId, int projectId, int cubeId);

    /// <summary>
    /// Exclui TODOS os arquivos do webhook para um cubo específico.
    /// </summary>
    Task<int> DeleteAllWebhookFilesAsync(int tenantId, int projectId, int cubeId);
}
