/*
 * Sends one webhook cube, one Google Sheets cube and one API cube as a single JSON array to the
 * batch endpoint. It checks that each cube gets its own successful result. The Sheets fixture is
 * declared so that its server is running and its base URI is set, even though the constructor does
 * not take it.
 */
using MeasureApi.Tests.Api;

namespace MeasureApi.Tests.Http;

/// <summary>
/// Three cubes of different sources in one /api/cubeprocessor/process-batch request.
/// </summary>
[Collection("MeasureApi")]
public class BatchTests : IClassFixture<LoopbackApi>, IClassFixture<SheetsStubFixture>
{
    private readonly MeasureApiFactory _api;
    private readonly LoopbackApi _server;

    public BatchTests(MeasureApiFactory api, LoopbackApi server) => (_api, _server) = (api, server);

    [Fact]
    public async Task Batch_AnswersEachCubeInRequestOrder()
    {
        // Stores one row for the webhook cube with id 21 before the batch reads it.
        await WebhookCubeTests.Upload("7/70/21/a.json", """[{"id":1}]""");
        var batch = "[" + string.Join(",",
            WebhookCubeTests.Cube(21),
            GoogleSheetsCubeTests.Cube(3, """{"sheetId": "h_planilha", "tabName": "Vendas"}""", GoogleSheetsCubeTests.SalesFields),
            ApiCubeTests.Cube(_server.BaseUrl, "\"urlPath\":\"/open?bare=1\"")) + "]";

        var (_, body) = await _api.PostAsync("/api/cubeprocessor/process-batch", batch);

        // Results follow the request order 21, 3, 7. The row counts 1, 3 and 5 come from the
        // upload, the Vendas tab with its blank row, and the bare API endpoint.
        Assert.Equal(new[] { 21, 3, 7 }, body.EnumerateArray().Select(r => r.GetProperty("cubeId").GetInt32()));
        Assert.All(body.EnumerateArray(), r => Assert.True(r.GetProperty("success").GetBoolean(), r.ToString()));
        Assert.Equal(new[] { 1, 3, 5 }, body.EnumerateArray().Select(r => r.GetProperty("data").GetArrayLength()));
    }
}
