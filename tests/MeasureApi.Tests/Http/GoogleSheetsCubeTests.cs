/*
 * SheetsStubFixture serves one spreadsheet, h_planilha, from a temporary directory through a local
 * Sheets server. It publishes the server's address in GOOGLE_SHEETS_BASE_URI before any test runs.
 * GoogleSheetsCubeTests builds GoogleSheet cube requests with Cube and posts them through Process.
 * It then checks typed rows, reading from a start cell, and the messages for a wrong token,
 * missing tokens and a missing sheet id. BatchTests also uses Cube and SalesFields.
 */
using Microsoft.AspNetCore.Builder;

namespace MeasureApi.Tests.Http;

/// <summary>
/// Starts the Sheets API stand-in (stubs/StubServer) on loopback with one spreadsheet and points the
/// client stand-in at it through GOOGLE_SHEETS_BASE_URI.
/// </summary>
public sealed class SheetsStubFixture : IAsyncLifetime
{
    /// <summary>
    /// Vendas has a header row followed by an empty row. In Resumo the header sits in row 3
    /// starting at column C, and the row below also has a value in column B.
    /// </summary>
    private const string Spreadsheet = """
        {"sheets": [
          {"title": "Vendas", "columnCount": 5, "rows": [
            ["Nome", "Data", "Valor", "Ativo"],
            [],
            ["Ana", {"value": "2024-01-15", "type": "DATE"}, 10.5, true],
            ["Bia", {"value": "2024-02-29", "type": "DATE"}, 3, false]]},
          {"title": "Resumo", "columnCount": 4, "rows": [
            [], [],
            [null, null, "Mês", "Total"],
            [null, "x", {"value": 45292, "type": "DATE"}, {"value": 7, "type": "CURRENCY"}]]}
        ]}
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("h_sheets").FullName;
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(Path.Combine(_dir, "h_planilha.json"), Spreadsheet);
        // Port 0 lets the system pick a free port. The server is given tok-h as its token and
        // reads sheets from the directory.
        _app = StubServer.StubServerApp.Build(new[] { "--urls=http://127.0.0.1:0", "--SheetsToken=tok-h", $"--SheetsDataDir={_dir}" });
        await _app.StartAsync();
        // This is set only after StartAsync, since the bound address with its real port is known
        // only then.
        Environment.SetEnvironmentVariable("GOOGLE_SHEETS_BASE_URI", _app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}

/// <summary>
/// GoogleSheet cubes processed through /api/cubeprocessor/process against the Sheets stand-in.
/// </summary>
[Collection("MeasureApi")]
public class GoogleSheetsCubeTests : IClassFixture<SheetsStubFixture>
{
    /// <summary>
    /// Default options: forceRefresh plus the token the server was started with.
    /// </summary>
    private const string Tokens = """{"forceRefresh": true, "googleSheetsTokens": {"accessToken": "tok-h", "tokenType": "Bearer"}}""";
    private readonly MeasureApiFactory _api;

    public GoogleSheetsCubeTests(MeasureApiFactory api) => _api = api;

    /// <summary>
    /// A GoogleSheet cube on the tab with the given fields selected.
    /// </summary>
    internal static string Cube(int id, string sheet, string fields, string options = Tokens) => $$"""
        {"cube": {"id": {{id}}, "name": "Planilha", "generalBusinessIntegratorCubeSheet": {{sheet}}, "generalBusinessIntegratorCubeFields": [{{fields}}]},
         "profile": {"id": "p1", "connectionType": "GoogleSheet"}, "options": {{options}}}
        """;

    internal const string SalesFields = """
        {"name": "Nome", "isSelected": true, "fieldValueType": "Text"}, {"name": "Data", "isSelected": true, "fieldValueType": "Date"},
        {"name": "Valor", "isSelected": true, "fieldValueType": "Number"}, {"name": "Ativo", "isSelected": true, "fieldValueType": "Boolean"}
        """;

    /// <summary>
    /// Every request here uses cube id 1. Only the body is returned; the status is not checked.
    /// </summary>
    private async Task<System.Text.Json.JsonElement> Process(string sheet, string fields = SalesFields, string options = Tokens) =>
        (await _api.PostAsync("/api/cubeprocessor/process", Cube(1, sheet, fields, options))).Body;

    [Fact]
    public async Task Tab_GivesTypedRows_WithTheBlankFirstRowKept()
    {
        // The blank second row is kept as a row of nulls. Cells are converted by fieldValueType:
        // DATE cells become timestamps, 10.5 stays a number and true a boolean.
        var body = await Process("""{"sheetId": "h_planilha", "tabName": "Vendas", "startCell": "A1"}""");

        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        Assert.Equal("""[{"nome":null,"data":null,"valor":null,"ativo":null},{"nome":"Ana","data":"2024-01-15T00:00:00","valor":10.5,"ativo":true},"""
            + """{"nome":"Bia","data":"2024-02-29T00:00:00","valor":3,"ativo":false}]""", body.GetProperty("data").GetRawText());
    }

    [Fact]
    public async Task SecondTab_FromAStartCellInside_DropsTheColumnsToItsLeft()
    {
        // Starting at C3 makes row 3 the header, so Mês and Total are the first two columns and
        // the row below gives their values. Keys come back lowercased without the accent.
        var body = await Process("""{"sheetId": "h_planilha", "tabName": "Resumo", "startCell": "C3"}""",
            """{"name": "Mês", "isSelected": true, "fieldValueType": "Date"}, {"name": "Total", "isSelected": true}, {"name": "Column2", "isSelected": true}""");

        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        // Column2 would be "x" had the columns left of C been read.
        Assert.Equal("""[{"mes":"2024-01-01T00:00:00","total":7,"column2":null}]""", body.GetProperty("data").GetRawText());
    }

    /// <summary>
    /// A wrong access token fails authentication, while options without googleSheetsTokens and a
    /// sheet without sheetId each fail with their own message.
    /// </summary>
    [Theory]
    [InlineData("""{"sheetId": "h_planilha", "tabName": "Vendas"}""", """{"forceRefresh": true, "googleSheetsTokens": {"accessToken": "errado"}}""",
        "Falha na autenticação. É necessário fazer login no Google novamente.")]
    [InlineData("""{"sheetId": "h_planilha", "tabName": "Vendas"}""", "{}", "Tokens do Google Sheets não fornecidos")]
    [InlineData("""{"tabName": "Vendas"}""", Tokens, "ID da planilha do Google Sheets não informado")]
    public async Task RefusedTokenNoTokensOrNoSheetId_FailWithTheirMessage(string sheet, string options, string error)
    {
        var body = await Process(sheet, options: options);

        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal(error, body.GetProperty("error").GetString());
    }
}
