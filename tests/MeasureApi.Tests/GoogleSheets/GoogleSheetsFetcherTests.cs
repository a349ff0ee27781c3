using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.GoogleSheets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.GoogleSheets;

/// <summary>
/// Starts the Sheets API stand-in (stubs/StubServer) on loopback with one spreadsheet and points the
/// client stand-in at it through GOOGLE_SHEETS_BASE_URI.
/// </summary>
public sealed class SheetsStubFixture : IAsyncLifetime
{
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
        _app = StubServer.StubServerApp.Build(new[] { "--urls=http://127.0.0.1:0", "--SheetsToken=tok-h", $"--SheetsDataDir={_dir}" });
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("GOOGLE_SHEETS_BASE_URI", _app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}

/// <summary>
/// GoogleSheet cubes read through the fetcher and the real GoogleSheetsService, registered as in Program.cs.
/// </summary>
public class GoogleSheetsFetcherTests : IClassFixture<SheetsStubFixture>
{
    private const string Tokens = """{"googleSheetsTokens": {"accessToken": "tok-h", "tokenType": "Bearer"}}""";

    private static Task<DataFetchResult> Fetch(string sheet, string options = Tokens)
    {
        var json = $$"""
            {"cube": {"id": 1, "name": "Planilha", "generalBusinessIntegratorCubeSheet": {{sheet}}},
             "profile": {"id": "p1", "connectionType": "GoogleSheet"}, "options": {{options}}}
            """;
        var request = System.Text.Json.JsonSerializer.Deserialize<CubeProcessRequest>(json,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        var provider = new ServiceCollection()
            .AddLogging()
            .AddMemoryCache()
            .AddSingleton<ICacheService, CacheService>()
            .AddTransient<IGoogleSheetsService, GoogleSheetsService>()
            .AddTransient<IDataFetcher, GoogleSheetsDataFetcher>()
            .AddTransient<IDataFetcherFactory, DataFetcherFactory>()
            .BuildServiceProvider();
        return provider.GetRequiredService<IDataFetcherFactory>().GetFetcher(ConnectionType.GoogleSheet)!.FetchAsync(request);
    }

    [Fact]
    public async Task Tab_GivesTypedRows_WithTheBlankFirstRowKept_AndTheGridWidth()
    {
        var result = await Fetch("""{"sheetId": "h_planilha", "tabName": "Vendas", "startCell": "A1"}""");

        Assert.True(result.Success, result.Error);
        Assert.Equal(new[] { "nome", "data", "valor", "ativo", "column5" }, result.Fields);
        Assert.Equal(3, result.Rows.Count);
        Assert.All(result.Rows[0], Assert.Null);
        Assert.Equal(new object?[] { "Ana", new DateTime(2024, 1, 15), 10.5, true, null }, result.Rows[1]);
        Assert.Equal(new object?[] { "Bia", new DateTime(2024, 2, 29), 3.0, false, null }, result.Rows[2]);
    }

    [Fact]
    public async Task SecondTab_FromAStartCellInside_DropsTheColumnsToItsLeft()
    {
        var result = await Fetch("""{"sheetId": "h_planilha", "tabName": "Resumo", "startCell": "C3"}""");

        Assert.True(result.Success, result.Error);
        Assert.Equal(new[] { "mes", "total" }, result.Fields);
        Assert.Equal(new object?[] { new DateTime(2024, 1, 1), 7.0 }, Assert.Single(result.Rows));
    }

    [Theory]
    [InlineData("""{"sheetId": "h_planilha", "tabName": "Vendas"}""", """{"googleSheetsTokens": {"accessToken": "errado"}}""",
        "Falha na autenticação. É necessário fazer login no Google novamente.")]
    [InlineData("""{"sheetId": "h_planilha", "tabName": "Vendas"}""", "{}", "Tokens do Google Sheets não fornecidos")]
    [InlineData("""{"tabName": "Vendas"}""", Tokens, "ID da planilha do Google Sheets não informado")]
    public async Task RefusedTokenNoTokensOrNoSheetId_FailWithTheirMessage(string sheet, string options, string error)
    {
        var result = await Fetch(sheet, options);

        Assert.False(result.Success);
        Assert.Equal(error, result.Error);
    }
}
