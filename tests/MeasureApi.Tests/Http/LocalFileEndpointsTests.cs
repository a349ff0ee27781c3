using System.Net;
using System.Text.Json;
using ClosedXML.Excel;

namespace MeasureApi.Tests.Http;

/// <summary>
/// The two /api/localfile jobs and LocalFile cubes through /api/cubeprocessor/process, on a csv
/// and an xlsx written to a temp folder.
/// </summary>
[Collection("MeasureApi")]
public class LocalFileEndpointsTests : IDisposable
{
    private readonly MeasureApiFactory _api;
    private readonly string _dir = Directory.CreateTempSubdirectory("c_localfile_").FullName;

    public LocalFileEndpointsTests(MeasureApiFactory api)
    {
        _api = api;
        // Semicolon-separated. The third header is blank and "nome" repeats "Nome" in another
        // case. Taxa uses comma decimals and an "R$ " prefix, and the fourth row is all blanks.
        File.WriteAllText(Path.Combine(_dir, "vendas.csv"), "Nome;Valor;;nome;Taxa\nAna;12.5;x;a1;2,5\nBia;7;;;R$ 1,75\n;;;;\nCaio;3;y;c1;0,5\n");
        // Comma-separated, with a quoted field holding a comma. That gives 3 data rows of 2
        // columns.
        File.WriteAllText(Path.Combine(_dir, "clientes.csv"), "Cliente,Cidade\n\"Silva, Ana\",Recife\nBia,Natal\nCaio,Belém\n");

        using var wb = new XLWorkbook();
        // Dates are stored as text in day/month/year, and row 3 is blank.
        wb.AddWorksheet("Vendas").Cell("A1").InsertData(new[]
        {
            new object[] { "Nome", "Valor", "Data" },
            new object[] { "Ana", 10, "05/03/2024" },
            new object[] { "", "", "" },
            new object[] { "Bia", 20, "06/03/2024" },
            new object[] { "Caio", 30, "07/03/2024" },
        });
        // Data below blank rows and right of a blank column.
        wb.AddWorksheet("Deslocada").Cell("B3").InsertData(new[]
        {
            new object[] { "Nome", "Valor" },
            new object[] { "x", 1 },
            new object[] { "y", 2 },
        });
        wb.SaveAs(Path.Combine(_dir, "vendas.xlsx"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// An empty name yields a JSON null path, so the missing-path case can be sent.
    /// </summary>
    private string File_(string name) => name.Length > 0 ? JsonSerializer.Serialize(Path.Combine(_dir, name)) : "null";

    private async Task<JsonElement> Ok(string path, string json)
    {
        var (status, answer) = await _api.PostAsync(path, json);
        Assert.True(status == HttpStatusCode.OK, answer.ToString());
        Assert.True(answer.GetProperty("success").GetBoolean(), answer.ToString());
        return answer;
    }

    /// <summary>
    /// pageNumber is zero-based: with 3 csv rows and pageSize 2, page 1 holds only the third row.
    /// </summary>
    private Task<JsonElement> Page(string file, string type, int sheet, int page, int size) => Ok("/api/localfile/get-sheet-page",
        $$"""{"filePath": {{File_(file)}}, "fileType": "{{type}}", "sheetIndex": {{sheet}}, "pageNumber": {{page}}, "pageSize": {{size}}}""");

    /// <summary>
    /// A LocalFile cube whose fields ("Name" or "Name:Type") are all selected.
    /// </summary>
    private string Cube(string file, string type, string sheet, int? limit, params string[] fields) => $$"""
        {
          "cube": {"id": 30, "name": "Arquivo", "generalBusinessIntegratorCubeSheet": {{sheet}},
            "generalBusinessIntegratorCubeFields": {{JsonSerializer.Serialize(fields.Select(f => f.Split(':')).Select((p, i) =>
                new { id = $"{i}", name = p[0], isSelected = true, fieldValueType = p.ElementAtOrDefault(1) }))}} },
          "profile": {"id": "c", "connectionType": "LocalFile", "localFileConnectionSettings": {"filePath": {{File_(file)}}, "fileType": "{{type}}"} },
          "options": {"limitDataCount": {{limit?.ToString() ?? "null"}} }
        }
        """;

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Rows(JsonElement answer) => answer.GetProperty("data").GetRawText();

    [Fact]
    public async Task ListSheets_GivesXlsxSheetsByIndex_AndOneSheetForCsv()
    {
        var xlsx = await Ok("/api/localfile/list-sheets", $$"""{"filePath": {{File_("vendas.xlsx")}}, "fileType": "xlsx"}""");
        var csv = await Ok("/api/localfile/list-sheets", $$"""{"filePath": {{File_("vendas.csv")}}, "fileType": "csv"}""");

        Assert.Equal("""[{"sheetId":"0","name":"Vendas"},{"sheetId":"1","name":"Deslocada"}]""", xlsx.GetProperty("sheets").GetRawText());
        Assert.Equal("""[{"sheetId":"0","name":"Sheet1"}]""", csv.GetProperty("sheets").GetRawText());
    }

    [Fact]
    public async Task GetSheetPage_GivesHeadersOnePageAndTotals()
    {
        // The date column left out: untyped, its text is read as a date in the current culture.
        // The xlsx total counts every row of the sheet, the blank one too.
        string Summary(JsonElement a) => $"{a.GetProperty("headers").GetRawText()} {JsonSerializer.Serialize(a.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().Take(2)), Relaxed)} {a.GetProperty("totalRows")}x{a.GetProperty("totalCols")}";

        Assert.Equal("""["cliente","cidade"] [["Caio","Belém"]] 3x2""", Summary(await Page("clientes.csv", "csv", 0, 1, 2)));
        // The blank xlsx row counts in the 4 of totalRows but not in the pages: Ana, Bia and Caio
        // at size 2 leave only Caio on page 1.
        Assert.Equal("""["nome","valor","data"] [["Caio",30]] 4x3""", Summary(await Page("vendas.xlsx", "xlsx", 0, 1, 2)));
        // Deslocada's table starts at B3 and its headers are still found. Only the start is
        // compared, since the totals are left out.
        Assert.StartsWith("""["nome","valor"] [["x",1],["y",2]] """, Summary(await Page("vendas.xlsx", "xlsx", 1, 0, 10)));
    }

    [Fact]
    public async Task Process_LocalFileCubes_TypeSelectedFields_StopAtTheLimit_AndReadTheChosenSheetFromItsStartCell()
    {
        // A limit of 2 stops after Bia. The blank header becomes column3 and the repeated "nome"
        // becomes nome_2. Taxa as Number reads "2,5" as 2.5 and "R$ 1,75" as 1.75.
        var csv = await Ok("/api/cubeprocessor/process", Cube("vendas.csv", "csv", "null", 2, "Nome", "Valor:Number", "column3", "nome_2", "Taxa:Number"));
        // Text "05/03/2024" typed as Date reads day first, as 2024-03-05.
        var xlsx = await Ok("/api/cubeprocessor/process", Cube("vendas.xlsx", "xlsx", "null", null, "Nome", "Data:Date"));
        // sheetId is the index list-sheets gives, so "1" is Deslocada. C3 lies right of the Nome
        // column in B.
        var shifted = await Ok("/api/cubeprocessor/process", Cube("vendas.xlsx", "xlsx", """{"sheetId": "1", "startCell": "C3"}""", null, "Nome", "Valor:Number"));

        Assert.Equal("""[{"nome":"Ana","valor":12.5,"column3":"x","nome_2":"a1","taxa":2.5},{"nome":"Bia","valor":7,"column3":null,"nome_2":null,"taxa":1.75}]""", Rows(csv));
        Assert.Equal("""[{"nome":"Ana","data":"2024-03-05T00:00:00"},{"nome":"Bia","data":"2024-03-06T00:00:00"},{"nome":"Caio","data":"2024-03-07T00:00:00"}]""", Rows(xlsx));
        // From C3 on, only the Valor column is read.
        Assert.Equal("""[{"nome":null,"valor":1},{"nome":null,"valor":2}]""", Rows(shifted));
    }

    [Theory]
    [InlineData("get-sheet-page", "", "csv", 0, "Caminho do arquivo não fornecido")]
    [InlineData("list-sheets", "vendas.csv", "", 0, "Tipo de arquivo não fornecido")]
    [InlineData("list-sheets", "falta.xlsx", "xlsx", 0, "Arquivo não encontrado: {dir}/falta.xlsx")]
    [InlineData("get-sheet-page", "vendas.csv", "txt", 0, "Tipo de arquivo não suportado: txt")]
    [InlineData("get-sheet-page", "vendas.xlsx", "xlsx", 2, "Índice inválido.")]
    [InlineData("process", "falta.csv", "csv", 0, "Arquivo não encontrado: {dir}/falta.csv")]
    public async Task Jobs_AnswerTheirMistakes(string job, string file, string type, int sheet, string error)
    {
        // The process job ignores sheetIndex and goes through a cube instead.
        var (status, answer) = await _api.PostAsync(job == "process" ? "/api/cubeprocessor/process" : "/api/localfile/" + job, job == "process"
            ? Cube(file, type, "null", null, "Nome")
            : $$"""{"filePath": {{File_(file)}}, "fileType": "{{type}}", "sheetIndex": {{sheet}}}""");

        // Only a missing path or type is a 400. The other mistakes answer 200 with success false.
        Assert.Equal(file == "" || type == "" ? HttpStatusCode.BadRequest : HttpStatusCode.OK, status);
        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.Equal(error.Replace("{dir}", _dir), answer.GetProperty("error").GetString());
    }
}
