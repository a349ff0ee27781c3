/*
 * Reads Excel workbooks with ClosedXML into header-plus-rows results, lists their sheets, and
 * returns single pages of a sheet. Every public method opens the workbook afresh inside Task.Run
 * and reports a missing file or any thrown exception as an unsuccessful result instead of
 * throwing. The two reading methods take the sheet's used range as the table: its first row
 * supplies the headers, the rows after it are data, and rows whose cells are all empty or
 * whitespace are dropped. Cell values come from GetCellValue, which ConvertValue builds on when
 * the caller supplies an expected type for a field.
 */
using ClosedXML.Excel;
using MeasureApi.Models;
using MeasureApi.Services.Processing;

namespace MeasureApi.Services.LocalFile;

public class OLD_ExcelFileService
{
    private readonly ILogger<OLD_ExcelFileService> _logger;

    public OLD_ExcelFileService(ILogger<OLD_ExcelFileService> logger)
    {
        _logger = logger;
    }

    public async Task<LocalFileReadResult> ReadExcelAsync(string filePath, string? sheetId = null, Dictionary<string, FieldValueType>? fieldValueTypes = null, int? limitDataCount = null)
    {
        // Runs the blocking workbook load and cell walk on a thread-pool thread, so the awaiting
        // caller is not held while the file is parsed.
        return await Task.Run(() => ReadExcelSync(filePath, sheetId, fieldValueTypes, limitDataCount));
    }

    private LocalFileReadResult ReadExcelSync(string filePath, string? sheetId = null, Dictionary<string, FieldValueType>? fieldValueTypes = null, int? limitDataCount = null)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new LocalFileReadResult
                {
                    Success = false,
                    Error = $"Arquivo não encontrado: {filePath}"
                };
            }

            using var workbook = new XLWorkbook(filePath);
            
            IXLWorksheet? worksheet = null;
            
            // A sheetId is tried first as a sheet name and only then as a zero-based position, so
            // a sheet literally named "1" wins over the second sheet for sheetId "1". An id that
            // matches neither leaves worksheet null and yields the not-found result. With no
            // sheetId the first sheet is used.
            if (!string.IsNullOrEmpty(sheetId))
            {
                // Tenta encontrar por nome primeiro
                if (workbook.TryGetWorksheet(sheetId, out var foundWorksheet))
                {
                    worksheet = foundWorksheet;
                }
                // Se não tiver, tenta por índice
                else if (int.TryParse(sheetId, out var index) && index >= 0)
                {
                    var sheetNumber = index + 1; // ClosedXML é 1-based
                    if (sheetNumber <= workbook.Worksheets.Count)
                    {
                        worksheet = workbook.Worksheet(sheetNumber);
                    }
                }
            }
            else
            {
                worksheet = workbook.Worksheets.FirstOrDefault();
            }

            if (worksheet == null)
            {
                return new LocalFileReadResult
                {
                    Success = false,
                    Error = $"Worksheet não encontrada: {sheetId ?? "primeira sheet"}"
                };
            }

            // RangeUsed gives the block spanning all non-empty cells and is null for a blank
            // sheet. Here a blank sheet is reported as a failure, unlike the paging method, which
            // returns an empty success.
            var range = worksheet.RangeUsed();
            if (range == null)
            {
                return new LocalFileReadResult
                {
                    Success = false,
                    Error = "Worksheet está vazia"
                };
            }

            var firstRow = range.FirstRow().RowNumber();
            var firstColumn = range.FirstColumn().ColumnNumber();
            var lastRow = range.LastRow().RowNumber();
            var lastColumn = range.LastColumn().ColumnNumber();

            var fields = new List<string>();
            for (int col = firstColumn; col <= lastColumn; col++)
            {
                var cell = worksheet.Cell(firstRow, col);
                var fieldName = cell.GetString();
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // Placeholder names use the absolute sheet column number, so a table starting
                    // in column B with a blank header in column C yields Column3, not Column2.
                    fieldName = $"Column{col}";
                }
                fields.Add(fieldName);
            }

            // Every field name, placeholders included, passes through FieldNormalizer, and these
            // normalized names are the keys looked up in fieldValueTypes below.
            var normalizedFields = fields.Select(f => FieldNormalizer.NormalizeFieldName(f)).ToList();

            var rows = new List<List<object?>>();
            
            // Lê até limitDataCount linhas (exclui linha do cabeçalho)
            // Se limitDataCount for null, lê todas as linhas
            var endRow = limitDataCount.HasValue ? Math.Min(firstRow + 1 + limitDataCount.Value, lastRow + 1) : lastRow + 1;
            // endRow is exclusive. With the header in row 1, last used row 50 and a limit of 10,
            // endRow is min(1+1+10, 51) = 12, so rows 2 to 11 are scanned. The limit counts
            // scanned rows, not kept ones, so blank rows inside that span make the result shorter
            // than the limit.
            for (int row = firstRow + 1; row < endRow; row++)
            {
                var rowData = new List<object?>();
                var isRowEmpty = true; // Flag para verificar se tem dados na linha
                
                for (int col = firstColumn; col <= lastColumn; col++)
                {
                    var cell = worksheet.Cell(row, col);
                    // Fields were built one per column starting at firstColumn, so col -
                    // firstColumn maps the sheet column to its field position.
                    var fieldName = normalizedFields[col - firstColumn];
                    
                    object? value = null;
                    
                    // Usa o tipo do field se fornecido, senão detecta automaticamente
                    if (!cell.IsEmpty() && !string.IsNullOrWhiteSpace(cell.GetString()))
                    {
                        isRowEmpty = false;
                        // A type given for this field forces conversion through ConvertValue;
                        // fields without one keep the type that GetCellValue infers from the cell.
                        if (fieldValueTypes != null && fieldValueTypes.TryGetValue(fieldName, out var expectedType))
                        {
                            value = ConvertValue(cell, expectedType);
                        }
                        else
                        {
                            value = GetCellValue(cell);
                        }
                    }
                    
                    // Empty cells still add a null, so every kept row holds exactly one entry per
                    // field and stays aligned with the field list.
                    rowData.Add(value);
                }
                
                // Só adiciona a linha se ela tiver pelo menos um valor não vazio
                if (!isRowEmpty)
                {
                    rows.Add(rowData);
                }
            }

            _logger.LogInformation("Excel lido com sucesso: {FilePath}, Sheet: {SheetName}, {RowCount} linhas, {ColumnCount} colunas",
                filePath, worksheet.Name, rows.Count, normalizedFields.Count);

            return new LocalFileReadResult
            {
                Success = true,
                Fields = normalizedFields,
                Rows = rows
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao ler arquivo Excel: {FilePath}", filePath);
            
            // Any exception, including one raised while opening the workbook, ends the whole read
            // with the message in Error and no partial rows.
            return new LocalFileReadResult
            {
                Success = false,
                Error = $"Erro ao ler Excel: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Maps a cell to a .NET value from its ClosedXML data type, returning null for an empty cell
    /// and the cell text for any type not listed below.
    /// </summary>
    private object? GetCellValue(IXLCell cell)
    {
        // Usa IsEmpty() para verificar se a célula está realmente vazia
        if (cell.IsEmpty())
            return null;

        var cellType = cell.DataType;

        switch (cellType)
        {
            case XLDataType.Number:
                var number = cell.GetDouble();
                
                // Verifica se é uma data baseada na formatação da célula
                var numberFormat = cell.Style.NumberFormat.Format;
                // A number is returned as a DateTime when its number format contains any of the
                // letters d, m or y in either case, and the stored double is read as an OLE
                // Automation date. For example, 45000 with format dd/mm/yyyy becomes a date, while
                // 45000 with format 0.00 stays a double.
                if (!string.IsNullOrEmpty(numberFormat))
                {
                    // Formatos que indicam data
                    if (numberFormat.Contains("d") || numberFormat.Contains("m") || numberFormat.Contains("y") ||
                        numberFormat.Contains("D") || numberFormat.Contains("M") || numberFormat.Contains("Y"))
                    {
                        try
                        {
                            return DateTime.FromOADate(number);
                        }
                        catch
                        {
                            // FromOADate throws for values outside its supported range, and such
                            // numbers fall back to the raw double.
                            return number;
                        }
                    }
                }
                
                return number;
            
            case XLDataType.DateTime:
                return cell.GetDateTime();
            
            case XLDataType.Boolean:
                return cell.GetBoolean();
            
            case XLDataType.TimeSpan:
                return cell.GetTimeSpan();
            
            default:
                return cell.GetString();
        }
    }

    /// <summary>
    /// Returns null for empty or whitespace cells. Otherwise it hands the GetCellValue result and
    /// the expected type to FieldValueConverter, and when the converter returns null the cell's
    /// text is returned instead, so such a value keeps its text rather than becoming null.
    /// </summary>
    private object? ConvertValue(IXLCell cell, FieldValueType? fieldType)
    {
        // Usa IsEmpty() para verificar se a célula está realmente vazia
        if (cell.IsEmpty())
            return null;

        // Primeiro, obtém o valor como string
        var stringValue = cell.GetString();

        // Verifica se é nulo ou espaço em branco
        if (string.IsNullOrWhiteSpace(stringValue))
            return null;

        // Converte o valor usando a lógica do FieldValueConverter
        // Usa a lógica resiliente do FieldValueConverter
        var convertedValue = FieldValueConverter.ConvertValue(GetCellValue(cell), fieldType);
        
        // Fallback: se a conversão falhar, retorna o valor original como string
        return convertedValue ?? stringValue;
    }


    public async Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return new LocalFileListSheetsResponse
                    {
                        Success = false,
                        Error = $"Arquivo não encontrado: {filePath}"
                    };
                }

                using var workbook = new XLWorkbook(filePath);
                // SheetId is the zero-based position as text, the same numbering that
                // ReadExcelSync accepts as its fallback and that GetSheetPageAsync takes as
                // sheetIndex.
                var sheets = workbook.Worksheets
                    .Select((ws, index) => new SheetInfo
                    {
                        SheetId = index.ToString(),
                        Name = ws.Name
                    })
                    .ToList();

                _logger.LogInformation(
                    "Listadas {Count} abas do arquivo Excel: {FilePath}",
                    sheets.Count, filePath);

                return new LocalFileListSheetsResponse
                {
                    Success = true,
                    Sheets = sheets
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao listar abas do arquivo Excel: {FilePath}", filePath);
                
                return new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = $"Erro ao listar abas: {ex.Message}"
                };
            }
        });
    }

    public async Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(string filePath, int sheetIndex, int pageNumber, int pageSize)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return new LocalFileGetSheetPageResponse
                    {
                        Success = false,
                        Error = $"Arquivo não encontrado: {filePath}"
                    };
                }

                using var workbook = new XLWorkbook(filePath);

                // sheetIndex is zero-based while ClosedXML numbers sheets from 1, so index 0 maps
                // to sheet 1; negative or too-large indexes fail here.
                var sheetNumber = sheetIndex + 1;
                if (sheetNumber < 1 || sheetNumber > workbook.Worksheets.Count)
                {
                    return new LocalFileGetSheetPageResponse
                    {
                        Success = false,
                        Error = $"Índice de aba inválido: {sheetIndex}"
                    };
                }

                var worksheet = workbook.Worksheet(sheetNumber);
                var range = worksheet.RangeUsed();

                if (range == null)
                {
                    // A blank sheet is a successful, empty page rather than an error.
                    return new LocalFileGetSheetPageResponse
                    {
                        Success = true,
                        Headers = new List<string>(),
                        Rows = new List<List<object?>>(),
                        TotalRows = 0,
                        TotalCols = 0
                    };
                }

                var firstRow = range.FirstRow().RowNumber();
                var firstColumn = range.FirstColumn().ColumnNumber();
                var lastRow = range.LastRow().RowNumber();
                var lastColumn = range.LastColumn().ColumnNumber();

                // Primeira linha como cabeçalho
                var headers = new List<string>();
                for (int col = firstColumn; col <= lastColumn; col++)
                {
                    var cell = worksheet.Cell(firstRow, col);
                    var header = cell.GetString();
                    // Unlike ReadExcelSync, only non-blank headers are normalized; placeholders
                    // stay as Column plus the absolute sheet column number.
                    if (string.IsNullOrWhiteSpace(header))
                    {
                        header = $"Column{col}";
                    }
                    else
                    {
                        header = FieldNormalizer.NormalizeFieldName(header);
                    }
                    headers.Add(header);
                }
                
                var dataStartRow = firstRow + 1;
                // Counts every row below the header within the used range, including blank rows
                // that the page loop later drops, so TotalRows can exceed the number of rows
                // actually returned across all pages.
                var totalDataRows = lastRow - firstRow;

                // Calcula intervalo de paginação
                var startRow = dataStartRow + (pageNumber * pageSize);
                // Pages are zero-based and endRow is inclusive. With the header in row 1, pageSize
                // 50 and pageNumber 2, startRow is 2 + 100 = 102 and endRow is min(151, lastRow).
                // A startRow past lastRow leaves the loop empty and returns no rows.
                var endRow = Math.Min(startRow + pageSize - 1, lastRow);

                var rows = new List<List<object?>>();
                
                for (int row = startRow; row <= endRow; row++)
                {
                    var rowData = new List<object?>();
                    var isRowEmpty = true; // Flag para verificar se tem dados na linha
                    
                    for (int col = firstColumn; col <= lastColumn; col++)
                    {
                        var cell = worksheet.Cell(row, col);
                        object? value = null;
                        
                        // Usa IsEmpty() para verificar se a célula está realmente vazia
                        if (!cell.IsEmpty() && !string.IsNullOrWhiteSpace(cell.GetString()))
                        {
                            isRowEmpty = false;
                            // Page cells always use inferred types, because this path takes no
                            // per-field type map.
                            value = GetCellValue(cell);
                        }
                        
                        rowData.Add(value);
                    }
                    
                    // Só adiciona a linha se ela tiver pelo menos um valor não vazio
                    if (!isRowEmpty)
                    {
                        rows.Add(rowData);
                    }
                }

                _logger.LogInformation(
                    "Página lida do Excel: {FilePath}, Sheet: {SheetIndex}, Página: {PageNumber}, Linhas: {RowCount}",
                    filePath, sheetIndex, pageNumber, rows.Count);

                // TotalCols is the header count, which equals the width of the used range.
                return new LocalFileGetSheetPageResponse
                {
                    Success = true,
                    Headers = headers,
                    Rows = rows,
                    TotalRows = totalDataRows,
                    TotalCols = headers.Count
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler página do arquivo Excel: {FilePath}", filePath);
                
                return new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = $"Erro ao ler página: {ex.Message}"
                };
            }
        });
    }
}
