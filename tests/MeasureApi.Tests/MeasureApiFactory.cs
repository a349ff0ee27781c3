using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MeasureApi.Tests;

/// <summary>
/// The service as Program.cs joins it, on the test server, with a named pipe of its own.
/// One instance is shared by every test class of the "MeasureApi" collection.
/// </summary>
public class MeasureApiFactory : WebApplicationFactory<Program>
{
    public string PipeName { get; } = "measure-test-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Azurite, as .ci/services.sh starts it and exports it.
    /// </summary>
    public static readonly string BlobConnectionString = Environment.GetEnvironmentVariable("AppConfiguration__AzureBlobStorageCN")
        ?? "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("NamedPipe:PipeName", PipeName);
        builder.UseSetting("AppConfiguration:AzureBlobStorageCN", BlobConnectionString);
    }

    /// <summary>
    /// Posts a JSON body as the desktop app does and returns the status and the answer's JSON.
    /// </summary>
    public async Task<(System.Net.HttpStatusCode Status, System.Text.Json.JsonElement Body)> PostAsync(string path, string json)
    {
        using var response = await CreateClient().PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, System.Text.Json.JsonDocument.Parse(text).RootElement.Clone());
    }
}

[CollectionDefinition("MeasureApi")]
public class MeasureApiCollection : ICollectionFixture<MeasureApiFactory>
{
}
