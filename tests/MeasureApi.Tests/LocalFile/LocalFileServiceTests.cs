using ClosedXML.Excel;
using MeasureApi.Models;
using MeasureApi.Services.LocalFile;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.LocalFile;

/// <summary>
/// The /api/localfile jobs and the cube source's read, through LocalFileService as Program.cs
/// registers it, on a csv and an xlsx written to a temp folder.
/// </summary>
public class LocalFileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("c_localfile_").FullName;
    private readonly string _csvSemicolon, _csvComma, _xlsx;
    private readonly ILocalFileService _service;

    public LocalFileServiceTests()
    {
        _csvSemicolon = Path.Combine(_dir, "vendas.csv");
        File.WriteAllText(_csvSemicolon, "Nome;Valor;;nome\nAna;12.5;x;a1\nBia;7;;\n;;;\nCaio;3;y;c1\n");
        _csvComma = Path.Combine(_dir, "clientes.csv");
        File.WriteAllText(_csvComma, "Cliente,Cidade\n\"Silva, Ana\",Recife\nBia,Natal\nCaio,Belém\n");

        _xlsx = Path.Combine(_dir, "vendas.xlsx");
        using (var wb = new XLWorkbook())
        {
            var vendas = wb.AddWorksheet("Vendas");
            vendas.Cell("A1").InsertData(new[]
            {
                new object[] { "Nome", "Valor", "Data" },
                new object[] { "Ana", 10, "05/03/2024" },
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
            wb.SaveAs(_xlsx);
        }

        var services = new ServiceCollection().AddLogging();
        services.AddTransient<ILocalFileService, LocalFileService>();
        services.AddTransient<CsvFileService>();
        services.AddTransient<ExcelFileServiceOptimized>();
        _service = services.BuildServiceProvider().GetRequiredService<ILocalFileService>();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ListSheets_GivesXlsxSheetsByIndex_AndOneSheetForCsv()
    {
        var xlsx = await _service.ListSheetsAsync(_xlsx, "xlsx");
        var csv = await _service.ListSheetsAsync(_csvSemicolon, "csv");

        Assert.Equal(new[] { ("0", "Vendas"), ("1", "Deslocada") }, xlsx.Sheets.Select(s => (s.SheetId, s.Name)));
        Assert.Equal(new[] { ("0", "Sheet1") }, csv.Sheets.Select(s => (s.SheetId, s.Name)));
    }

    [Fact]
    public async Task GetSheetPage_GivesHeadersOnePageAndTotals()
    {
        var csv = await _service.GetSheetPageAsync(_csvComma, "csv", 0, 1, 2);
        Assert.Equal(new[] { "cliente", "cidade" }, csv.Headers);
        Assert.Equal(new object?[] { "Caio", "Belém" }, Assert.Single(csv.Rows));
        Assert.Equal((3, 2), (csv.TotalRows, csv.TotalCols));

        var xlsx = await _service.GetSheetPageAsync(_xlsx, "xlsx", 0, 1, 2);
        Assert.Equal(new[] { "nome", "valor", "data" }, xlsx.Headers);
        Assert.Equal("Caio", Assert.Single(xlsx.Rows)[0]);
        Assert.Equal((3, 3), (xlsx.TotalRows, xlsx.TotalCols));

        var shifted = await _service.GetSheetPageAsync(_xlsx, "xlsx", 1, 0, 10);
        Assert.Equal(new[] { "nome", "valor" }, shifted.Headers);
        Assert.Equal<IEnumerable<object?>>(new[] { new object?[] { "x", 1.0 }, new object?[] { "y", 2.0 } }, shifted.Rows);
    }

    [Fact]
    public async Task ReadFile_TypesNamedFields_DropsEmptyRows_AndStopsAtTheLimit()
    {
        var csv = await _service.ReadFileAsync(_csvSemicolon, "csv",
            fieldValueTypes: new() { ["valor"] = FieldValueType.Number }, limitDataCount: 2);
        Assert.Equal(new[] { "nome", "valor", "column3", "nome_2" }, csv.Fields);
        Assert.Equal<IEnumerable<object?>>(new[] { new object?[] { "Ana", 12.5, "x", "a1" }, new object?[] { "Bia", 7.0, null, null } }, csv.Rows);

        var all = await _service.ReadFileAsync(_csvSemicolon, "csv");
        Assert.Equal(new object?[] { "Caio", "3", "y", "c1" }, all.Rows[2]);

        var xlsx = await _service.ReadFileAsync(_xlsx, "xlsx", fieldValueTypes: new() { ["data"] = FieldValueType.Date });
        Assert.Equal(3, xlsx.Rows.Count);
        Assert.Equal(new DateTime(2024, 3, 5), xlsx.Rows[0][2]);

        var shifted = await _service.ReadFileAsync(_xlsx, "xlsx", sheetId: "1");
        Assert.Equal(new[] { "nome", "valor" }, shifted.Fields);
        Assert.Equal<IEnumerable<object?>>(new[] { new object?[] { "x", 1.0 }, new object?[] { "y", 2.0 } }, shifted.Rows);
    }

    [Theory]
    [InlineData("page", "", "csv", 0, "Caminho do arquivo não fornecido")]
    [InlineData("list", "falta.xlsx", "xlsx", 0, "Arquivo não encontrado: {dir}/falta.xlsx")]
    [InlineData("read", "falta.csv", "csv", 0, "Arquivo não encontrado: {dir}/falta.csv")]
    [InlineData("page", "vendas.csv", "txt", 0, "Tipo de arquivo não suportado: txt")]
    [InlineData("read", "vendas.csv", "txt", 0, "Tipo de arquivo não suportado: txt")]
    [InlineData("page", "vendas.xlsx", "xlsx", 2, "Índice inválido.")]
    public async Task Jobs_ReportErrorsAsResults(string job, string file, string type, int sheet, string error)
    {
        var path = file.Length > 0 ? Path.Combine(_dir, file) : "";
        var (success, message) = job switch
        {
            "list" => await _service.ListSheetsAsync(path, type) is var l ? (l.Success, l.Error) : default,
            "page" => await _service.GetSheetPageAsync(path, type, sheet, 0, 10) is var p ? (p.Success, p.Error) : default,
            _ => await _service.ReadFileAsync(path, type) is var r ? (r.Success, r.Error) : default,
        };

        Assert.False(success);
        Assert.Equal(error.Replace("{dir}", _dir), message);
    }
}
