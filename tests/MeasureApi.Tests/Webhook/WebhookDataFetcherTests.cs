using System.Text.Json;
using Azure.Storage.Blobs;
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.TelviRixWebhook;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.Webhook;

/// <summary>
/// Webhook cubes read from Azurite (tenant 7, project 70) through the services as Program.cs registers them.
/// </summary>
public class WebhookDataFetcherTests
{
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("AppConfiguration__AzureBlobStorageCN")
        ?? "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1";

    private static ServiceProvider Services(string? connectionString = null) => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AppConfiguration:AzureBlobStorageCN"] = connectionString ?? ConnectionString })
            .Build())
        .AddLogging()
        .AddMemoryCache()
        .AddSingleton<ICacheService, CacheService>()
        .AddSingleton<ITelviRixWebhookStorageService, TelviRixWebhookStorageServiceAdapter>()
        .AddTransient<IDataFetcher, WebhookDataFetcher>()
        .AddTransient<IDataFetcherFactory, DataFetcherFactory>()
        .BuildServiceProvider();

    private static IDataFetcher Fetcher(string? connectionString = null) =>
        Services(connectionString).GetRequiredService<IDataFetcherFactory>().GetFetcher(ConnectionType.Webhook)!;

    private static CubeProcessRequest Request(int cubeId, string apiConfig = """{"tenantId":7,"projectId":70}""") =>
        JsonSerializer.Deserialize<CubeProcessRequest>(
            $$"""{"cube":{"id":{{cubeId}},"name":"Pedidos"},"profile":{"id":"wh","connectionType":"Webhook"},"apiConfig":{{apiConfig}}}""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    private static async Task<BlobContainerClient> Container()
    {
        var container = new BlobContainerClient(ConnectionString, "telvirix-webhooks");
        await container.CreateIfNotExistsAsync();
        return container;
    }

    private static Task Upload(BlobContainerClient container, string name, string json) =>
        container.GetBlobClient(name).UploadAsync(BinaryData.FromString(json), overwrite: true);

    [Fact]
    public async Task WebhookCube_ReadsItsLatestFileOnly()
    {
        var container = await Container();
        // Names around the latest one: picking by name, first or last listed, would read an older file.
        await Upload(container, "7/70/1/a.json", """{"old":1}""");
        await Upload(container, "7/70/1/z.json", """{"old":2}""");
        await Task.Delay(1100); // LastModified has one-second resolution
        await Upload(container, "7/70/1/m.json",
            """[{"id":1,"cliente":{"nome":"Ana"},"total":10.5},{"id":2,"status":"pago"}]""");
        await Upload(container, "7/70/11/n.json", """{"outro":true}""");

        var cube = await Fetcher().FetchAsync(Request(1));
        var other = await Fetcher().FetchAsync(Request(11));
        var empty = await Fetcher().FetchAsync(Request(2));

        Assert.True(cube.Success, cube.Error);
        Assert.Equal(new[] { "id", "cliente", "total", "status" }, cube.Fields);
        Assert.Equal(2, cube.Rows.Count);
        Assert.Equal(new object?[] { 2L, null, null, "pago" }, cube.Rows[1]);
        Assert.Equal("Ana", ((Dictionary<string, object?>)cube.Rows[0][1]!)["nome"]);
        Assert.Equal(10.5, cube.Rows[0][2]);
        Assert.Equal(new[] { "outro" }, other.Fields);
        Assert.Equal(true, other.Rows.Single()[0]);
        Assert.True(empty.Success);
        Assert.Empty(empty.Rows);
    }

    [Fact]
    public async Task MissingTenantOrConnectionString_IsAFailureWithItsMessage()
    {
        var noTenant = await Fetcher().FetchAsync(Request(1, """{"projectId":70}"""));
        var noStorage = await Fetcher(connectionString: "").FetchAsync(Request(1));

        Assert.Equal("Tenant, projeto ou cubo do webhook não informados", noTenant.Error);
        Assert.False(noStorage.Success);
        Assert.StartsWith("Azure Blob Storage connection string is not configured", noStorage.Error);
    }

    [Fact]
    public async Task Adapter_RefusesABlobOutsideTheCubePrefix()
    {
        var adapter = Services().GetRequiredService<ITelviRixWebhookStorageService>();

        await Assert.ThrowsAsync<ArgumentException>(() => adapter.DownloadWebhookFileAsync(7, 70, 1, "7/70/11/n.json"));
    }
}
