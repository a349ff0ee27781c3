/*
 * Exercises the send endpoint end to end against the stub platform server and Azurite.
 * InitializeAsync writes three semicolon-separated csv files into a temp directory and starts the
 * stub on a loopback port picked by the OS, pointed at a container unique to this instance.
 * Request builds a two-project payload whose baseUrl is that stub, and the tests post it through
 * the shared MeasureApiFactory. They then read back the gzipped, newline-delimited JSON blobs
 * found in the container and the schedule calls the stub records. DisposeAsync stops the stub,
 * then deletes the container and the directory.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Builder;

namespace MeasureApi.Tests.Http;

/// <summary>
/// /api/cubeprocessor/send with LocalFile csv cubes, the platform API stand-in (stubs/StubServer) on
/// loopback and Azurite behind it.
/// </summary>
[Collection("MeasureApi")]
public class SendTests : IAsyncLifetime
{
    private readonly MeasureApiFactory _api;
    /// <summary>
    /// A temp directory per instance keeps the absolute csv paths sent in the cubes apart from
    /// those of other tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("j_send_").FullName;
    /// <summary>
    /// The "j-" prefix plus the "N" Guid format gives a lowercase name of letters, digits and a
    /// hyphen, as container names require. Being unique per instance, the container lets
    /// UploadedRows expect a single blob per prefix.
    /// </summary>
    private readonly BlobContainerClient _container = new(MeasureApiFactory.BlobConnectionString, "j-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test, so null! is never observed.
    /// </summary>
    private WebApplication _stub = null!;

    public SendTests(MeasureApiFactory api) => _api = api;

    public async Task InitializeAsync()
    {
        // Cliente Id 3 has no row in clientes.csv, which only holds ids 1 and 2; this is why the
        // third uploaded vendas row has a null cliente.
        File.WriteAllText(Path.Combine(_dir, "vendas.csv"), "Cliente Id;Valor\n1;10\n2;5\n3;7\n");
        File.WriteAllText(Path.Combine(_dir, "clientes.csv"), "Id;Nome\n1;Ana\n2;Bia\n");
        File.WriteAllText(Path.Combine(_dir, "estoque.csv"), "Produto;Qtd\nCaneta;4\n");
        // Port 0 lets the OS choose a free port, and the bound address is read back from
        // _stub.Urls. Requests carrying tok-j succeed, while "outro-token" gets Unauthorized in
        // the second test.
        _stub = StubServer.StubServerApp.Build(new[] { "--urls=http://127.0.0.1:0", "--PlatformToken=tok-j",
            "--BlobConnectionString=" + MeasureApiFactory.BlobConnectionString, "--BlobContainer=" + _container.Name });
        await _stub.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        await _container.DeleteIfExistsAsync();
        // The recursive delete is needed because the directory still holds the csv files.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A cube to send, its closing brace left for the caller's members.
    /// </summary>
    private string Cube(int id, string file, string fields) => $$$"""
        {"cube": {"id": {{{id}}}, "name": "{{{file}}}", "generalBusinessIntegratorCubeFields": [{{{fields}}}]},
         "profile": {"id": "p{{{id}}}", "connectionType": "LocalFile",
           "localFileConnectionSettings": {"filePath": {{{JsonSerializer.Serialize(Path.Combine(_dir, file + ".csv"))}}}, "fileType": "csv"}}
        """;

    /// <summary>
    /// Vendas (project 101) joined to Clientes by "Cliente Id"; Estoque (project 102).
    /// </summary>
    private string Request(string token)
    {
        // Cube leaves the outer object open, so each caller appends its own members and then the
        // closing brace; clientes appends nothing. Cube runs the file path through
        // JsonSerializer.Serialize so that it comes out quoted and escaped.
        var clientes = Cube(12, "clientes", """
            {"id": "c1", "name": "Id", "isSelected": true, "fieldValueType": "Number"},
            {"id": "c2", "name": "Nome", "isSelected": true, "fieldValueType": "Text"}
            """) + "}";
        // Field "a" points at cube 12's field c1. The nested cube under the "Cliente" key shows up
        // as the "cliente" object in each uploaded vendas row.
        var vendas = Cube(11, "vendas", """
            {"id": "a", "name": "Cliente Id", "isSelected": true, "fieldValueType": "Number", "outgoingRelationships": [{"targetCubeId": 12, "targetFieldId": "c1"}]},
            {"id": "b", "name": "Valor", "isSelected": true, "fieldValueType": "Number"}
            """) + """, "projectId": 101, "integrationOptions": {"companyId": 5}, "cubesWithRelationship": {"Cliente": """ + clientes + "}}";
        // Qtd is unselected, so the uploaded estoque row carries only produto.
        var estoque = Cube(13, "estoque", """
            {"id": "e1", "name": "Produto", "isSelected": true, "fieldValueType": "Text"},
            {"id": "e2", "name": "Qtd", "isSelected": false, "fieldValueType": "Number"}
            """) + """, "projectId": 102, "integrationOptions": {"companyId": 5}}""";
        // The stub's bound URL is sent as baseUrl, so the service calls back into the stub. Only
        // vendas and estoque are top-level cubes; clientes travels inside vendas.
        return $$"""{"authToken": "{{token}}", "baseUrl": "{{_stub.Urls.First()}}", "isScheduled": true, "cubes": [{{vendas}}, {{estoque}}]}""";
    }

    private async Task<List<JsonElement>> UploadedRows(string prefix)
    {
        // The arguments are traits, states, prefix and cancellation token. SingleAsync throws
        // unless exactly one blob sits under the prefix, so a cube uploaded twice fails the test
        // here.
        var blob = await _container.GetBlobsAsync(default, default, prefix, default).SingleAsync();
        // The blob is gzip-compressed and is decompressed while it streams.
        using var gzip = new GZipStream(await _container.GetBlobClient(blob.Name).OpenReadAsync(), CompressionMode.Decompress);
        var text = await new StreamReader(gzip).ReadToEndAsync();
        // Each non-empty line is one JSON document. Clone detaches the element from its
        // JsonDocument so it outlives the parse.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
    }

    private async Task<int[]> ScheduledProjects()
    {
        // Order sorts the project ids, so the assertion does not depend on the order of the
        // notifications.
        var calls = JsonDocument.Parse(await new HttpClient().GetStringAsync(_stub.Urls.First() + "/stub/schedule-calls")).RootElement;
        return calls.EnumerateArray().Select(c => c.GetProperty("projectId").GetInt32()).Order().ToArray();
    }

    [Fact]
    public async Task Send_TwoProjects_UploadsJoinedRowsAndNotifiesEachProjectOnce()
    {
        var (status, body) = await _api.PostAsync("/api/cubeprocessor/send", Request("tok-j"));

        Assert.True(status == HttpStatusCode.OK && body.GetProperty("success").GetBoolean(), body.ToString());
        var results = body.GetProperty("results").EnumerateArray()
            .Select(r => (r.GetProperty("cubeId").GetInt32(), r.GetProperty("success").GetBoolean(), r.GetProperty("rowCount").GetInt32()));
        // Only the two top-level cubes report a result. rowCount is 3 for vendas, one per csv data
        // row, and 1 for estoque.
        Assert.Equal(new[] { (11, true, 3), (13, true, 1) }, results);

        // The prefix is companyId/projectId/cubeId, here 5/101/11.
        var vendas = await UploadedRows("5/101/11/");
        Assert.Equal(new[] { 10.0, 5, 7 }, vendas.Select(r => r.GetProperty("valor").GetDouble()));
        Assert.Equal("Ana", vendas[0].GetProperty("cliente").GetProperty("nome").GetString());
        Assert.Equal("Bia", vendas[1].GetProperty("cliente").GetProperty("nome").GetString());
        // The third row has Cliente Id 3, which matches no clientes row, so the joined object is
        // null rather than missing.
        Assert.Equal(JsonValueKind.Null, vendas[2].GetProperty("cliente").ValueKind);
        var estoque = Assert.Single(await UploadedRows("5/102/13/"));
        // Comparing raw text proves that the unselected Qtd is absent altogether, not merely null.
        Assert.Equal("""{"produto":"Caneta"}""", estoque.GetRawText());
        // There are two projects with one cube each, so exactly one schedule call per project is
        // expected.
        Assert.Equal(new[] { 101, 102 }, await ScheduledProjects());
    }

    [Fact]
    public async Task RefusedTokenAndNoCubes_AreReportedWithTheirMessages()
    {
        var (_, refused) = await _api.PostAsync("/api/cubeprocessor/send", Request("outro-token"));
        // Sends an empty cubes array with a valid token.
        var (_, empty) = await _api.PostAsync("/api/cubeprocessor/send", $$"""{"authToken": "tok-j", "baseUrl": "{{_stub.Urls.First()}}", "cubes": []}""");

        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("Alguns cubos falharam no envio", refused.GetProperty("error").GetString());
        // Every cube fails at the upload-URL step with the stub's Unauthorized status, and the
        // top-level error only summarises this.
        Assert.All(refused.GetProperty("results").EnumerateArray(), r =>
            Assert.StartsWith("Erro ao obter URL de upload: HTTP Unauthorized", r.GetProperty("error").GetString()));
        // Both cubes still get a result entry, so the refusal is reported per cube rather than
        // aborting the batch.
        Assert.Equal(2, refused.GetProperty("results").GetArrayLength());
        Assert.Equal("Nenhum cubo para enviar", empty.GetProperty("error").GetString());
    }
}
