using MeasureApi.Models;
using MeasureApi.Services.Processing;
using MiniExcelLibs;
using MiniExcelLibs.Csv;

namespace MeasureApi.Services.LocalFile;

/// <summary>
/// Lê arquivos CSV com o suporte a CSV do MiniExcel, como o ExcelFileServiceOptimized lê planilhas:
/// a primeira linha com valor é o cabeçalho, linhas sem dados são descartadas e cada linha fica
/// alinhada com os campos. O separador é o que a linha de cabeçalho usa (vírgula ou ponto e vírgula).
/// </summary>
public class CsvFileService
{
    private readonly ILogger<CsvFileService> _logger;

    public CsvFileService(ILogger<CsvFileService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Retorna as linhas de dados do arquivo. Campos citados em fieldValueTypes são convertidos por
    /// FieldValueConverter; os demais ficam como texto. limitDataCount é o máximo de linhas.
    /// </summary>
    public async Task<LocalFileReadResult> ReadCsvAsync(
        string filePath,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null)
    {
        if (!File.Exists(filePath))
            return new() { Success = false, Error = $"Arquivo não encontrado: {filePath}" };

        return await Task.Run(() =>
        {
            try
            {
                using var rows = QueryRows(filePath).GetEnumerator();
                if (!rows.MoveNext())
                    return new LocalFileReadResult { Success = false, Error = "O arquivo CSV está vazio ou não contém cabeçalho." };

                var headers = NormalizeHeaders(rows.Current);
                var types = headers
                    .Select(h => fieldValueTypes != null && fieldValueTypes.TryGetValue(h, out var t) ? t : (FieldValueType?)null)
                    .ToArray();

                var dataRows = new List<List<object?>>();
                while ((!limitDataCount.HasValue || dataRows.Count < limitDataCount.Value) && rows.MoveNext())
                {
                    dataRows.Add(rows.Current.Select((v, i) => FieldValueConverter.ConvertValue(v, types[i])).ToList());
                }

                return new LocalFileReadResult { Success = true, Fields = headers, Rows = dataRows };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler arquivo CSV: {FilePath}", filePath);
                return new LocalFileReadResult { Success = false, Error = ex.Message };
            }
        });
    }

    /// <summary>
    /// Retorna uma página das linhas de dados, com pageNumber a partir de zero, e os totais do arquivo.
    /// Um arquivo sem cabeçalho dá sucesso com cabeçalhos vazios e totais nulos.
    /// </summary>
    public async Task<LocalFileGetSheetPageResponse> GetPageAsync(string filePath, int pageNumber, int pageSize)
    {
        if (!File.Exists(filePath))
            return new() { Success = false, Error = $"Arquivo não encontrado: {filePath}" };

        return await Task.Run(() =>
        {
            try
            {
                using var rows = QueryRows(filePath).GetEnumerator();
                if (!rows.MoveNext())
                    return new LocalFileGetSheetPageResponse { Success = true };

                var headers = NormalizeHeaders(rows.Current);
                var pageRows = new List<List<object?>>();
                var skip = pageNumber * pageSize;
                var totalRows = 0;
                while (rows.MoveNext())
                {
                    if (totalRows >= skip && pageRows.Count < pageSize)
                        pageRows.Add(rows.Current.ToList<object?>());
                    totalRows++;
                }

                return new LocalFileGetSheetPageResponse
                {
                    Success = true,
                    Headers = headers,
                    Rows = pageRows,
                    TotalRows = totalRows,
                    TotalCols = headers.Count
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler página do CSV: {FilePath}", filePath);
                return new LocalFileGetSheetPageResponse { Success = false, Error = ex.Message };
            }
        });
    }

    private static List<string> NormalizeHeaders(List<string?> rawHeaders) =>
        FieldNormalizer.NormalizeFieldNames(rawHeaders.Select(h => h ?? string.Empty).ToList());

    /// <summary>
    /// As linhas com algum valor, a primeira sendo o cabeçalho, cada uma com tantas colunas quanto ele.
    /// Células só com espaços viram null.
    /// </summary>
    private static IEnumerable<List<string?>> QueryRows(string filePath)
    {
        var headerLine = File.ReadLines(filePath).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;
        var separator = headerLine.Count(c => c == ';') > headerLine.Count(c => c == ',') ? ';' : ',';
        int? colCount = null;

        var rows = MiniExcel.Query(filePath, useHeaderRow: false, excelType: ExcelType.CSV,
            configuration: new CsvConfiguration { Seperator = separator });
        foreach (IDictionary<string, object?> row in rows)
        {
            var values = row.Values
                .Take(colCount ?? row.Count)
                .Select(v => v is string s && !string.IsNullOrWhiteSpace(s) ? s : null)
                .ToList();
            if (values.All(v => v == null)) continue;

            colCount ??= values.Count;
            yield return values;
        }
    }
}
