/*
 * Stores and reads webhook payload files in one Azure Blob Storage container, grouped per tenant,
 * project and cube under a "tenant/project/cube/" name prefix. Each public method builds a new
 * container client from configuration, so a missing connection string fails when a method is
 * called, not at construction. Listing, latest-file download and bulk delete each enumerate blobs
 * by that prefix. The latest-file path reuses the single-file download, which checks the prefix
 * again.
 */
using Azure.Storage.Blobs;

namespace MeasureApi.Services.TelviRixWebhook;

public class TelviRixWebhookStorageServiceAdapter : ITelviRixWebhookStorageService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<TelviRixWebhookStorageServiceAdapter> _logger;
    private const string ContainerName = "telvirix-webhooks";

    public TelviRixWebhookStorageServiceAdapter(
        IConfiguration configuration,
        ILogger<TelviRixWebhookStorageServiceAdapter> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Reads the connection string on every call and throws InvalidOperationException when it is
    /// null, empty or whitespace.
    /// </summary>
    private BlobContainerClient GetContainer()
    {
        var connectionString = _configuration.GetValue<string>("AppConfiguration:AzureBlobStorageCN");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            _logger.LogError("Azure Blob Storage connection string (AppConfiguration:AzureBlobStorageCN) is not configured.");
            throw new InvalidOperationException("Azure Blob Storage connection string is not configured. Set configuration key 'AppConfiguration:AzureBlobStorageCN' or environment variable 'AppConfiguration__AzureBlobStorageCN'.");
        }
        return new BlobContainerClient(connectionString, ContainerName);
    }

    /// <summary>
    /// The trailing slash matters: tenant 1, project 2, cube 3 gives "1/2/3/", which excludes cube
    /// 30's blobs that "1/2/3" would also match.
    /// </summary>
    private static string BuildPrefix(int tenantId, int projectId, int cubeId)
    {
        return $"{tenantId}/{projectId}/{cubeId}/";
    }

    public async Task<List<string>> ListWebhookFilesAsync(int tenantId, int projectId, int cubeId)
    {
        var container = GetContainer();
        var prefix = BuildPrefix(tenantId, projectId, cubeId);
        var result = new List<string>();
        await foreach (var blobItem in container.GetBlobsAsync(new Azure.Storage.Blobs.Models.GetBlobsOptions { Prefix = prefix }))
        {
            result.Add(blobItem.Name);
        }
        return result;
    }

    public async Task<string> DownloadWebhookFileAsync(int tenantId, int projectId, int cubeId, string blobName)
    {
        var prefix = BuildPrefix(tenantId, projectId, cubeId);
        // Names outside this cube's prefix are rejected before any storage call, so only this
        // cube's blobs can be read.
        if (string.IsNullOrWhiteSpace(blobName) || !blobName.StartsWith(prefix))
        {
            throw new ArgumentException("Blob inválido para o cubo informado.");
        }
        var container = GetContainer();
        var blobClient = container.GetBlobClient(blobName);
        if (!await blobClient.ExistsAsync())
        {
            throw new FileNotFoundException("Arquivo não encontrado no Blob Storage.");
        }
        using var ms = new MemoryStream();
        await blobClient.DownloadToAsync(ms);
        // Rewinds after the download left the position at the end, otherwise the reader would
        // return an empty string.
        ms.Position = 0;
        using var sr = new StreamReader(ms);
        return await sr.ReadToEndAsync();
    }

    public async Task<string?> DownloadLatestWebhookFileAsync(int tenantId, int projectId, int cubeId)
    {
        var container = GetContainer();
        var prefix = BuildPrefix(tenantId, projectId, cubeId);
        Azure.Storage.Blobs.Models.BlobItem? latest = null;
        await foreach (var blobItem in container.GetBlobsAsync(new Azure.Storage.Blobs.Models.GetBlobsOptions { Prefix = prefix }))
        {
            // A missing LastModified counts as the earliest time. Strict greater-than means a tie
            // keeps the blob enumerated first.
            if (latest == null || (blobItem.Properties.LastModified ?? DateTimeOffset.MinValue) > (latest.Properties.LastModified ?? DateTimeOffset.MinValue))
            {
                latest = blobItem;
            }
        }

        // No blobs under the prefix gives null rather than an exception.
        if (latest == null)
            return null;

        return await DownloadWebhookFileAsync(tenantId, projectId, cubeId, latest.Name);
    }

    /// <summary>
    /// Deletes blobs one at a time and returns how many were actually removed.
    /// </summary>
    public async Task<int> DeleteAllWebhookFilesAsync(int tenantId, int projectId, int cubeId)
    {
        var client = GetContainer();
        var prefix = BuildPrefix(tenantId, projectId, cubeId);
        var deleted = 0;

        await foreach (var blobItem in client.GetBlobsAsync(new Azure.Storage.Blobs.Models.GetBlobsOptions { Prefix = prefix }))
        {
            var blobClient = client.GetBlobClient(blobItem.Name);
            var resp = await blobClient.DeleteIfExistsAsync();
            // Value is false when the blob was already gone, so it is not counted.
            if (resp.Value) deleted++;
        }

        return deleted;
    }
}
