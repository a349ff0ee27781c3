/*
 * Covers webhook cubes read from Azurite through the process endpoint. Upload writes JSON blobs
 * into the telvirix-webhooks container under tenant/project/cube/ names. Cube builds a request
 * whose apiConfig names the tenant and project, and Process posts it through the shared factory
 * and returns the body. Cube and Upload are internal static, so other test classes can reuse them.
 */
using Azure.Storage.Blobs;

namespace MeasureApi.Tests.Http;

/// <summary>
/// Webhook cubes read from Azurite (tenant 7, project 70) through /api/cubeprocessor/process.
/// </summary>
[Collection("MeasureApi")]
public class WebhookCubeTests
{
    private readonly MeasureApiFactory _api;

    public WebhookCubeTests(MeasureApiFactory api) => _api = api;

    /// <summary>
    /// A webhook cube with plain fields, the nested cliente>nome and a calculated field selected.
    /// </summary>
    internal static string Cube(int id, string apiConfig = """{"tenantId":7,"projectId":70}""") => $$"""
        {"cube":{"id":{{id}},"name":"Pedidos","generalBusinessIntegratorCubeFields":[
          {"name":"id","isSelected":true,"fieldValueType":"Number"},{"name":"cliente>nome","isSelected":true},
          {"name":"total","isSelected":true,"fieldValueType":"Number"},{"name":"status","isSelected":true},{"name":"outro","isSelected":true},
          {"name":"Dobro","isSelected":true,"fieldValueType":"Number","fieldCommonType":"CalculatedField","formula":"[total] * 2"}]},
         "profile":{"id":"wh","connectionType":"Webhook"},"apiConfig":{{apiConfig}},"options":{"forceRefresh":true} }
        """;

    internal static async Task Upload(string name, string json)
    {
        // CreateIfNotExistsAsync lets the first upload work on a fresh Azurite. With overwrite:
        // true, reruns replace earlier blobs instead of failing.
        var container = new BlobContainerClient(MeasureApiFactory.BlobConnectionString, "telvirix-webhooks");
        await container.CreateIfNotExistsAsync();
        await container.GetBlobClient(name).UploadAsync(BinaryData.FromString(json), overwrite: true);
    }

    private async Task<System.Text.Json.JsonElement> Process(int id, string apiConfig = """{"tenantId":7,"projectId":70}""") =>
        (await _api.PostAsync("/api/cubeprocessor/process", Cube(id, apiConfig))).Body;

    [Fact]
    public async Task WebhookCube_ReadsItsLatestFileOnly()
    {
        // Names around the latest one: picking by name, first or last listed, would read an older file.
        await Upload("7/70/1/a.json", """{"old":1}""");
        await Upload("7/70/1/z.json", """{"old":2}""");
        await Task.Delay(1100); // LastModified has one-second resolution
        // m.json sorts between a.json and z.json but is written last, so only LastModified singles
        // it out.
        await Upload("7/70/1/m.json", """[{"id":1,"cliente":{"nome":"Ana"},"total":10.5},{"id":2,"status":"pago"}]""");
        // The cube-1 prefix 7/70/1/ must not reach into 7/70/11/, so this blob belongs to cube 11
        // alone.
        await Upload("7/70/11/n.json", """{"outro":true}""");

        var cube = await Process(1);
        var other = await Process(11);
        // Cube 2 has no blobs, which is expected to succeed with an empty data array.
        var empty = await Process(2);

        Assert.True(cube.GetProperty("success").GetBoolean(), cube.ToString());
        // cliente>nome becomes cliente_nome and holds ["Ana"] as an array. Selected fields missing
        // from a record come back as null. dobro is 10.5 × 2 = 21, and null when total is missing.
        Assert.Equal("""[{"id":1,"cliente_nome":["Ana"],"total":10.5,"status":null,"outro":null,"dobro":21},"""
            + """{"id":2,"cliente_nome":null,"total":null,"status":"pago","outro":null,"dobro":null}]""", cube.GetProperty("data").GetRawText());
        Assert.True(other.GetProperty("data")[0].GetProperty("outro").GetBoolean());
        Assert.True(empty.GetProperty("success").GetBoolean());
        Assert.Equal(0, empty.GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task MissingTenant_IsAFailureWithItsMessage()
    {
        // Leaving out tenantId alone is enough to trigger the message.
        var noTenant = await Process(1, """{"projectId":70}""");

        Assert.Equal("Tenant, projeto ou cubo do webhook não informados", noTenant.GetProperty("error").GetString());
    }
}
