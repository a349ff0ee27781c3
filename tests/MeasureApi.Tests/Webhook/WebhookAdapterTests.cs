/*
 * Builds the storage adapter from in-memory configuration holding only
 * AppConfiguration:AzureBlobStorageCN, then checks that it refuses two requests.
 */
using MeasureApi.Services.TelviRixWebhook;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests.Webhook;

/// <summary>
/// The webhook storage adapter's own rules.
/// </summary>
public class WebhookAdapterTests
{
    private static TelviRixWebhookStorageServiceAdapter Adapter(string connectionString) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AppConfiguration:AzureBlobStorageCN"] = connectionString }).Build(),
        NullLogger<TelviRixWebhookStorageServiceAdapter>.Instance);

    [Fact]
    public async Task MissingConnectionString_Throws_AndABlobOutsideTheCubePrefixIsRefused()
    {
        var noStorage = await Assert.ThrowsAsync<InvalidOperationException>(() => Adapter("").DownloadLatestWebhookFileAsync(7, 70, 1));

        Assert.StartsWith("Azure Blob Storage connection string is not configured", noStorage.Message);
        // "7/70/11/n.json" begins with the same characters as the ids 7, 70 and 1 but lies under
        // another prefix, and ArgumentException is required.
        await Assert.ThrowsAsync<ArgumentException>(() => Adapter(MeasureApiFactory.BlobConnectionString).DownloadWebhookFileAsync(7, 70, 1, "7/70/11/n.json"));
    }
}
