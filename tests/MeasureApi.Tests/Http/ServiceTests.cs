/*
 * Drives the service through its public surfaces: HTTP via the shared MeasureApiFactory, and the
 * named pipe via a raw Unix domain socket. The constructor writes one csv per test instance.
 * CsvCube wraps that file in a LocalFile request with a calculated Total and a measure grouped by
 * Cliente. Canon reduces JSON to comparable values, so the answers from the two transports can be
 * checked against each other. Dispose removes the temp directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MeasureApi.Tests.Http;

/// <summary>
/// The service as its users reach it: health, a LocalFile cube processed over HTTP and over the
/// named pipe, a batch, and the mistakes the endpoints check.
/// </summary>
[Collection("MeasureApi")]
public class ServiceTests : IDisposable
{
    private readonly MeasureApiFactory _api;
    /// <summary>
    /// A separate directory per instance keeps the csv apart from the files of other test classes
    /// sharing the collection.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("i_service_").FullName;
    private readonly string _csv;

    public ServiceTests(MeasureApiFactory api)
    {
        _api = api;
        _csv = Path.Combine(_dir, "vendas.csv");
        // Total per row is 2 × 10.5 = 21, 1 × 4 = 4 and 3 × 2 = 6. Ana therefore sums to 21 in
        // January and 6 in February.
        File.WriteAllText(_csv, "Cliente;Data;Quantidade;Preço\nAna;2024-01-10;2;10.5\nBia;2024-01-20;1;4\nAna;2024-02-05;3;2\n");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Selected fields, a calculated field and a measure grouped by client over two months.
    /// </summary>
    private string CsvCube(int id) => $$"""
        {
          "cube": {
            "id": {{id}}, "name": "Vendas",
            "generalBusinessIntegratorCubeFields": [
              {"id": "1", "name": "Cliente", "isSelected": true, "fieldValueType": "Text"},
              {"id": "2", "name": "Data", "isSelected": true, "fieldValueType": "Date"},
              {"id": "3", "name": "Quantidade", "isSelected": true, "fieldValueType": "Number"},
              {"id": "4", "name": "Preço", "isSelected": true, "fieldValueType": "Number"},
              {"id": "5", "name": "Total", "isSelected": true, "fieldValueType": "Number", "fieldCommonType": "CalculatedField", "formula": "[Quantidade] * [Preço]"}
            ],
            "generalBusinessConnectorConfigCustomVariables": [
              {"id": 9, "name": "Faturamento", "dataFieldName": "Data", "groupFieldName": "Cliente", "valueFieldName": "Total", "aggregationType": 1}
            ]
          },
          "profile": {"id": "p{{id}}", "connectionType": "LocalFile", "localFileConnectionSettings": {"filePath": {{JsonSerializer.Serialize(_csv)}}, "fileType": "csv"} },
          "options": {"forceRefresh": true}
        }
        """;

    [Fact]
    public async Task Health_AnswersHealthy()
    {
        var body = await _api.CreateClient().GetStringAsync("/api/cubeprocessor/health");
        Assert.Equal("healthy", JsonDocument.Parse(body).RootElement.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Process_LocalFileCube_GivesRowsWithTheCalculatedFieldAndTheMeasure()
    {
        var (status, body) = await _api.PostAsync("/api/cubeprocessor/process", CsvCube(1));

        // The body is passed as the message, so a failure shows the service's answer.
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        var rows = body.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(3, rows.Count);
        // Field names come back lowercased, and the first row's total is 2 × 10.5 = 21.
        Assert.Equal(21, rows[0].GetProperty("total").GetDouble());
        // Among the period entries returned for the measure, this picks the monthly one.
        var measure = body.GetProperty("measuresData").EnumerateArray().First(m => m.GetProperty("period").GetString() == "Mensal");
        var ana = measure.GetProperty("categories").GetProperty("Ana");
        // Dates are grouped under the first day of their month, so 2024-01-10 counts toward
        // 2024-01-01.
        Assert.Equal(21, ana.GetProperty("2024-01-01").GetDouble());
        Assert.Equal(6, ana.GetProperty("2024-02-01").GetDouble());
    }

    [Fact]
    public async Task NamedPipe_GivesTheSameCubeAsHttp()
    {
        // The HTTP answer for the same cube, which the pipe answer is compared against.
        var (_, http) = await _api.PostAsync("/api/cubeprocessor/process", CsvCube(2));

        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // On Unix, .NET backs a named pipe with a Unix domain socket file named CoreFxPipe_ plus
        // the pipe name, in the temp directory.
        var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _api.PipeName);
        // Waits up to 50 × 100 ms = 5 s for the server to create the socket file before
        // connecting.
        for (var i = 0; !File.Exists(path) && i < 50; i++) await Task.Delay(100);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(path));
        // The client keeps its end open while it waits for the answer.
        await socket.SendAsync(Encoding.UTF8.GetBytes(CsvCube(2)));
        // The 30-second cap makes a server that never closes the connection fail the test instead
        // of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var answer = new MemoryStream();
        var buffer = new byte[8192];
        // Reads until ReceiveAsync returns 0, which means the server has closed its side.
        for (int n; (n = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token)) > 0;) answer.Write(buffer, 0, n);
        answer.Position = 0;
        // Only the first line is parsed as the answer.
        var pipe = JsonDocument.Parse((await new StreamReader(answer, Encoding.UTF8).ReadLineAsync())!).RootElement;

        Assert.True(pipe.GetProperty("success").GetBoolean(), pipe.ToString());
        // Canon is used because the two serializers differ in nulls and number formatting.
        Assert.Equal(Canon(http.GetProperty("data")), Canon(pipe.GetProperty("data")));
        Assert.Equal(Canon(http.GetProperty("measuresData")), Canon(pipe.GetProperty("measuresData")));
    }

    /// <summary>
    /// HTTP leaves nulls out and writes 2 where Newtonsoft writes 2.0: compare values, not text.
    /// </summary>
    private static string Canon(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", e.EnumerateObject().Where(p => p.Value.ValueKind != JsonValueKind.Null)
            .Select(p => p.Name + ":" + Canon(p.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", e.EnumerateArray().Select(Canon)) + "]",
        JsonValueKind.Number => e.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => e.GetRawText()
    };

    [Fact]
    public async Task Mistakes_AreAnsweredWithTheirOwnMessages()
    {
        // The profile has no connectionType.
        var (_, noType) = await _api.PostAsync("/api/cubeprocessor/process", """{"cube": {"id": 5, "name": "x"}, "profile": {}}""");
        // list-sheets gets no filePath, and the expected answer is only the 400 status.
        var (noPathStatus, _) = await _api.PostAsync("/api/localfile/list-sheets", """{"fileType": "csv"}""");
        var (noSettingsStatus, _) = await _api.PostAsync("/api/database/test-connection", "{}");
        // A string where the cube id expects a number makes the request unreadable, which is
        // reported with errorType INVALID_JSON.
        var (badJsonStatus, badJson) = await _api.PostAsync("/api/cubeprocessor/process", """{"cube": {"id": "não é número"}}""");

        Assert.Equal("Tipo de conexão não informado", noType.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, noPathStatus);
        Assert.Equal(HttpStatusCode.BadRequest, noSettingsStatus);
        Assert.Equal(HttpStatusCode.BadRequest, badJsonStatus);
        Assert.Equal("INVALID_JSON", badJson.GetProperty("errorType").GetString());
    }
}
