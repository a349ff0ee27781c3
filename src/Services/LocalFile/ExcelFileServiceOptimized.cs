/*
 * Reads spreadsheet files through MiniExcel into header names plus typed row values, and serves
 * paged previews and sheet listings. ReadExcelAsync streams rows in chunks and takes the first row
 * with any non-blank cell as the header, spanning its leftmost to its rightmost filled column. It
 * packs each later row into a positional array and hands buffered arrays to ProcessBatch, which
 * converts them column by column in parallel and drops rows that end up empty. GetSheetPageAsync
 * applies the same header rule but converts row by row and stops once a page is full. Sheet ids
 * from ListSheetsAsync are indices, which ResolveSheetName accepts as numbers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using MeasureApi.Models;
using MeasureApi.Services.Processing;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace MeasureApi.Services.LocalFile;

public class ExcelFileServiceOptimized
{
    private readonly ILogger<ExcelFileServiceOptimized> _logger;

    public ExcelFileServiceOptimized(ILogger<ExcelFileServiceOptimized> logger)
    {
        _logger = logger;
    }

    // --- HELPER: Gera "A", "B", ..., "Z", "AA"... ---
    private static string GetColumnName(int index)
    {
        // Turns a 1-based column number into its letters using base 26 with digits 1 to 26 instead
        // of 0 to 25; subtracting 1 before the modulo makes 26 map to Z rather than carry.
        // Example: 28 gives modulo 1, letter B, then index (28-1)/26 = 1, modulo 0, letter A, so
        // the result is AB. Zero or a negative number skips the loop and returns an empty string.
        string columnName = "";
        while (index > 0)
        {
            int modulo = (index - 1) % 26;
            columnName = Convert.ToChar('A' + modulo) + columnName;
            index = (index - modulo) / 26;
        }

        return columnName;
    }

    // --- HELPER: Converte "A" -> 1, "B" -> 2, "AA" -> 27 ---
    private static int GetColumnIndex(string columnName)
    {
        // Inverse of GetColumnName, folding letters left to right in base 26 with A=1. Example: AB
        // gives 0*26+1 = 1, then 1*26+2 = 28. Upper-casing lets lower-case keys match; the
        // arithmetic expects only the letters A to Z.
        int sum = 0;
        string colUpper = columnName.ToUpper();
        for (int i = 0; i < colUpper.Length; i++)
        {
            char letter = colUpper[i];
            sum *= 26;
            sum += (letter - 'A' + 1);
        }

        return sum;
    }

    public async Task<LocalFileReadResult> ReadExcelAsync(
        string filePath,
        string? sheetId = null,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null,
        string? startingCell = null)
    {
        // A missing file is reported in the result instead of thrown, so callers check Success
        // rather than catch.
        if (!File.Exists(filePath))
            return new() { Success = false, Error = $"Arquivo não encontrado: {filePath}" };

        try
        {
            var sheetNames = MiniExcel.GetSheetNames(filePath);
            // ResolveSheetName returns null when neither an index nor a name matches, which ends
            // the read here.
            var targetSheetName = ResolveSheetName(sheetNames, sheetId);

            if (string.IsNullOrEmpty(targetSheetName))
                return new() { Success = false, Error = "Worksheet não encontrada." };

            // State shared across chunks: headers, the column letters spanned by the header row,
            // their positions and the per-column converters are set together once the header row
            // is found, and then stay fixed for every later row.
            List<string>? headers = null;
            List<string> colNames = new List<string>(64);
            string[]? colNamesArray = null;
            Dictionary<string, int>? orderedColIndex = null;
            int totalCount = 0;
            bool isHeaderFound = false;
            // The limit, when given, is used only as a starting capacity; otherwise the list
            // starts at 1024.
            List<List<object?>> finalRows = new List<List<object?>>(limitDataCount ?? 1024);

            // Holds rows that passed the blank check but are not yet converted; it is flushed to
            // ProcessBatch at 30000 rows, at the limit, or after the last chunk.
            List<object[]> rawBuffer = new List<object[]>(5000);
            Func<object?, object?>[]? converters = null;

            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Without a starting cell, reading begins at A1; a given cell lets the table sit below
            // or to the right of the sheet's corner.
            var actualStartingCell = string.IsNullOrWhiteSpace(startingCell) ? "A1" : startingCell;

            // useHeaderRow is false, so every row, the header included, arrives as a dictionary
            // keyed by column letter, and the header is found by the code below. The shared-string
            // cache is turned off in the configuration. Chunk yields arrays of up to 5000 rows, so
            // header detection and row packing work on one array at a time.
            var rowChunks = MiniExcel.Query(stream, false, targetSheetName, ExcelType.UNKNOWN,
                startCell: actualStartingCell,
                configuration: new OpenXmlConfiguration { EnableSharedStringCache = false })
                .Cast<IDictionary<string, object?>>()
                .Chunk(5000); // Lote maior reduz overhead

            foreach (var chunk in rowChunks)
            {
                // Stops reading further chunks once the limit is reached; a limit of 0 reads
                // nothing and, with no header found, ends in the empty-sheet error.
                if (limitDataCount.HasValue && totalCount >= limitDataCount.Value) break;

                // Index of the first data row within this chunk: 0 normally, or just past the
                // header row in the chunk where the header is found.
                int startRow = 0;

                // --- 1. DETECÇÃO DE CABEÇALHO ---
                if (!isHeaderFound)
                {
                    // Rows before the first row with a non-blank cell are skipped entirely; if a
                    // whole chunk has none, the next chunk is tried.
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        var rowDict = chunk[i];
                        // Extrai apenas chaves com valor (MiniExcel dá chaves também às linhas vazias)
                        var detectedCols = rowDict.Where(kv => !string.IsNullOrEmpty(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value?.ToString())).Select(kv => kv.Key).ToList();

                        if (detectedCols.Count > 0)
                        {
                            // Cria lista baseada na ordem do Excel
                            headers = new List<string>(64);

                            // The header covers every column between the leftmost and rightmost
                            // filled cell, so gaps inside it still get a field. Example: A=Name
                            // and C=Age give columns A, B, C with names Name, Column2, Age before
                            // normalization, since a blank name uses its 1-based position in the
                            // span.
                            int minCol = detectedCols.Min(GetColumnIndex);
                            int maxCol = detectedCols.Max(GetColumnIndex);

                            var rawNames = new List<string>();

                            for (int c = minCol; c <= maxCol; c++)
                            {
                                string key = GetColumnName(c);
                                colNames.Add(key); // Chave do Dict

                                // Trata valor vazio no cabeçalho
                                string valRaw = "";
                                if (rowDict.TryGetValue(key, out var val) && val != null)
                                    valRaw = val.ToString() ?? "";

                                if (string.IsNullOrWhiteSpace(valRaw))
                                    rawNames.Add(FieldNormalizer.NormalizeFieldName($"Column{rawNames.Count + 1}"));
                                else
                                    rawNames.Add(FieldNormalizer.NormalizeFieldName(valRaw));
                            }

                            // The result of MakeHeadersUnique becomes the field list; header i
                            // pairs with column letter colNamesArray[i] by position, and every
                            // later row is laid out in that same order.
                            headers = FieldNormalizer.MakeHeadersUnique(rawNames);
                            colNamesArray = colNames.ToArray();

                            // Mapa Key -> Index
                            orderedColIndex = new Dictionary<string, int>(colNamesArray.Length, StringComparer.Ordinal);
                            for (int k = 0; k < colNamesArray.Length; k++)
                                orderedColIndex[colNamesArray[k]] = k;

                            // Built once per read, with one converter per header position.
                            converters = BuildConverters(headers, fieldValueTypes);

                            isHeaderFound = true;
                            // Data rows in this same chunk begin right after the header row.
                            startRow = i + 1;
                            break;
                        }
                    }
                    if (!isHeaderFound) continue;
                }

                // These four are assigned together when the header is found, so reaching here with
                // any of them null ends the read with an error result.
                if (headers == null || colNamesArray == null || orderedColIndex == null || converters == null)
                    return new LocalFileReadResult { Success = false, Error = "Falha ao detectar cabeçalhos do Excel." };

                int colCount = colNamesArray.Length;
                // With 60 or more columns, the row's own entries are walked and matched through
                // orderedColIndex; with fewer, each header letter is looked up in the row. Both
                // paths fill the same positions and skip nulls and blank strings, so the choice
                // only changes the lookup pattern.
                bool useFastFilter = colCount >= 60;

                // --- 2. LEITURA OTIMIZADA ---
                for (int i = startRow; i < chunk.Length; i++)
                {
                    // The limit counts kept data rows, not sheet rows read, so blank rows do not
                    // use it up.
                    if (limitDataCount.HasValue && totalCount >= limitDataCount.Value) break;

                    var rowDict = chunk[i];
                    // Only columns inside the header span get a slot, so a value to the right of
                    // the header's last filled cell is not read.
                    var rawRow = new object[colCount]; // Cria array limpo (Celulas vazias = null)
                    bool hasAnyData = false;

                    // Preencher Array baseado na Key da coluna (A, B, C...)
                    if (useFastFilter)
                    {
                        foreach (var kvp in rowDict)
                        {
                            if (kvp.Value != null && !string.IsNullOrEmpty(kvp.Key) &&
                                orderedColIndex.TryGetValue(kvp.Key, out int valIdx))
                            {
                                if (kvp.Value is string s)
                                {
                                    // Whitespace-only strings stay null and do not mark the row as
                                    // having data.
                                    if (string.IsNullOrWhiteSpace(s)) continue;
                                    rawRow[valIdx] = s;
                                }
                                else
                                {
                                    rawRow[valIdx] = kvp.Value;
                                }

                                hasAnyData = true;
                            }
                        }
                    }
                    else
                    {
                        for (int col = 0; col < colCount; col++)
                        {
                            if (rowDict.TryGetValue(colNamesArray[col], out var val) && val != null)
                            {
                                if (val is string s)
                                {
                                    if (string.IsNullOrWhiteSpace(s)) continue;
                                    rawRow[col] = s;
                                }
                                else
                                {
                                    rawRow[col] = val;
                                }

                                hasAnyData = true;
                            }
                        }
                    }

                    // Rows with no kept cell are neither buffered nor counted.
                    if (hasAnyData)
                    {
                        rawBuffer.Add(rawRow);
                        totalCount++;


                        // Processa buffer grande ou se atingiu limite
                        if (rawBuffer.Count >= 30000 || (limitDataCount.HasValue && totalCount >= limitDataCount.Value))
                        {
                            ProcessBatch(rawBuffer, converters, finalRows);
                            // Clear keeps the list's capacity for the next batch.
                            rawBuffer.Clear();
                        }
                    }
                }
            }

            // Converts whatever the loop left in the buffer; converters is set here because rows
            // are only buffered after the header block has assigned it.
            if (rawBuffer.Count > 0)
            {
                ProcessBatch(rawBuffer, converters!, finalRows);
                rawBuffer.Clear();
            }

            // Checked after the loop, so a sheet with no non-blank row, or a zero limit, returns
            // this error rather than an empty success.
            if (!isHeaderFound || headers == null)
                return new() { Success = false, Error = "A planilha está vazia ou não contém cabeçalho/dados legíveis." };

            // Rows hold converted values in header order; ProcessBatch may drop rows whose
            // converted cells are all empty, so Rows can be shorter than the number of data rows
            // read.
            return new LocalFileReadResult { Success = true, Fields = headers, Rows = finalRows };
        }
        catch (Exception ex)
        {
            // Any failure while opening or parsing is logged with the path and returned as the
            // error message rather than thrown.
            _logger.LogError(ex, "Erro ao ler arquivo Excel: {FilePath}", filePath);
            return new() { Success = false, Error = ex.Message };
        }
    }

    private Func<object?, object?>[] BuildConverters(
        List<string> headers, 
        Dictionary<string, FieldValueType>? fieldValueTypes)
    {
        // Builds one converter per header position. A header listed in fieldValueTypes uses
        // FieldValueConverter with that type, and any other header falls back to this class's
        // ConvertValue. The lookup uses the normalized, unique header names, so the keys in
        // fieldValueTypes must match those names exactly.
        var converters = new Func<object?, object?>[headers.Count];
        for (int i = 0; i < headers.Count; i++)
        {
            var header = headers[i];
            if (fieldValueTypes != null && fieldValueTypes.TryGetValue(header, out var ft))
            {
                // ft is a fresh variable on each iteration, so each lambda keeps its own column's
                // type.
                converters[i] = (v) => FieldValueConverter.ConvertValue(v, ft);
            }
            else
            {
                converters[i] = (v) => ConvertValue(v);
            }
        }
        return converters;
    }

    private void ProcessBatch(
        List<object[]> batch,
        Func<object?, object?>[] converters,
        List<List<object?>> finalDestination)
    {
        // Converts a batch of positional rows into finalDestination while keeping their order.
        // Results first go into tempResult by row index and are then copied out one row at a time,
        // so the parallel work never touches the shared list.
        int count = batch.Count;
        int colCount = converters.Length;

        // Matriz temporária para processamento paralelo
        // [LinhaIndex][ColunaIndex]
        var tempResult = new object?[count][];
        for (int i = 0; i < count; i++) tempResult[i] = new object?[colCount];

        // --- PARALLEL PROCESSING POR COLUNA ---
        // Processamos uma coluna inteira de todas as linhas por vez (Melhor Cache Locality)

        for (int c = 0; c < colCount; c++)
        {
            // Columns run one after another, and Parallel.ForEach waits for every row before the
            // next column starts. Each body writes only tempResult[index][currentCol] for its own
            // row, so no two bodies write the same cell. Converters are called concurrently across
            // rows, so they must not share mutable state.
            var converter = converters[c];
            int currentCol = c; // Captura para closure

            // Paraleliza o loop de linhas para ESTA coluna
            Parallel.ForEach(batch, (rawRow, state, index) =>
            {
                // Proteção de array bounds (caso linha seja menor que o header)
                if (currentCol >= rawRow.Length)
                {
                    tempResult[index][currentCol] = null;
                    return;
                }

                var rawVal = rawRow[currentCol];
                // Null and DBNull cells stay null and never reach the converter.
                if (rawVal == null || (rawVal is DBNull))
                {
                    tempResult[index][currentCol] = null;
                    return;
                }

                // Executa a conversão (CPU bound)
                tempResult[index][currentCol] = converter(rawVal);
            });
        }

        // --- FILTRAGEM E CONSOLIDAÇÃO ---
        // Agora passamos linha por linha (sequencial) apenas para adicionar na lista final
        // e descartar as vazias. Isso é muito rápido pois o trabalho pesado já acabou.

        for (int i = 0; i < count; i++)
        {
            // A row is kept if any converted cell is non-null and not an empty string; a converter
            // that turns every cell of a row into null or empty text drops that row.
            var convertedRow = tempResult[i];

            // Verifica se linha tem algo
            bool hasContent = false;
            for (int c = 0; c < colCount; c++)
            {
                var v = convertedRow[c];
                if (v != null && (!(v is string s) || s.Length > 0))
                {
                    hasContent = true;
                    break;
                }
            }

            if (hasContent)
            {
                // Converte array para List final
                finalDestination.Add(new List<object?>(convertedRow));
            }
        }
    }

    // --- MÉTODO AUXILIAR: Processa UMA linha inteira com zero encadeamento de Tasks ---
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private List<object?> ProcessRow(object?[] rawRow, Func<object?, object?>[] converters, int colCount)
    {
        var list = new List<object?>(colCount);

        for (int i = 0; i < colCount; i++)
        {
            var rawVal = rawRow[i];

            // Fail Fast: Null ou DBNull
            if (rawVal == null || rawVal is DBNull)
            {
                list.Add(null);
                continue;
            }

            // String vazia
            if (rawVal is string s && s.Length == 0)
            {
                list.Add(null);
                continue;
            }

            // Executa o conversor direto
            list.Add(converters[i](rawVal));
        }

        return list;
    }

    public async Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(string filePath, int sheetIndex, int pageNumber, int pageSize, string? startingCell = null)
    {
        // Runs the synchronous MiniExcel reading on a thread-pool thread and awaits it. Cells are
        // converted only by ConvertValue, with no per-field types.
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(filePath))
                    return new LocalFileGetSheetPageResponse { Success = false, Error = "Arquivo não encontrado." };

                var sheets = MiniExcel.GetSheetNames(filePath);
                // sheetIndex is zero-based, matching the ids that ListSheetsAsync returns.
                if (sheetIndex < 0 || sheetIndex >= sheets.Count)
                    return new LocalFileGetSheetPageResponse { Success = false, Error = "Índice inválido." };

                var selectedSheetName = sheets[sheetIndex];

                // Tenta obter rows ativas
                int? totalRows = GetTotalRows(filePath, sheetIndex); // Função auxiliar abaixo

                // GetTotalRows opens its own stream, so this second stream reads the file again
                // from the start.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                List<string>? headers = null;
                Dictionary<string, string>? colMapping = null;
                List<List<object?>> pageRows = new();

                // currentRow counts the rows with data seen so far; addedRows counts those placed
                // on this page.
                int currentRow = 0;
                int addedRows = 0;
                // The skip counts only rows with data, as the page does, so pages never overlap.
                int skip = pageNumber * pageSize;

                var actualStartingCell = string.IsNullOrWhiteSpace(startingCell) ? "A1" : startingCell;

                // Uses MiniExcel's default configuration, unlike ReadExcelAsync, and takes rows
                // one at a time rather than in chunks.
                var rows = MiniExcel.Query(stream, useHeaderRow: false, sheetName: selectedSheetName, startCell: actualStartingCell)
                                    .Cast<IDictionary<string, object?>>();

                var colKeys = new List<string>();

                foreach (var row in rows)
                {
                    // Same header rule as ReadExcelAsync: the first row with any non-blank cell
                    // becomes the header, with ColumnN for gaps in the span. That row is then
                    // skipped with continue, so it never counts as data.
                    if (headers == null)
                    {
                        var rawHeaders = row.Where(kv => !string.IsNullOrEmpty(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value?.ToString())).Select(kv => kv.Key).ToList();
                        if (rawHeaders.Count == 0) continue;

                        int minColIdx = rawHeaders.Min(GetColumnIndex);
                        int maxColIdx = rawHeaders.Max(GetColumnIndex);

                        var rawNames = new List<string>();
                        for (int i = minColIdx; i <= maxColIdx; i++)
                        {
                            string key = GetColumnName(i);
                            colKeys.Add(key);

                            string val = "";
                            if (row.TryGetValue(key, out var v) && v != null) val = v.ToString() ?? "";

                            if (string.IsNullOrWhiteSpace(val))
                                rawNames.Add(FieldNormalizer.NormalizeFieldName($"Column{rawNames.Count + 1}"));
                            else
                                rawNames.Add(FieldNormalizer.NormalizeFieldName(val));
                        }
                        headers = FieldNormalizer.MakeHeadersUnique(rawNames);
                        colMapping = new Dictionary<string, string>();
                        // colMapping links each final header name to its column letter by
                        // position, which relies on headers having one entry per colKeys entry.
                        for (int x = 0; x < headers.Count; x++) colMapping[headers[x]] = colKeys[x];

                        continue;
                    }

                    // Checked before a row is examined, so reading stops at the first row after
                    // the page is full.
                    if (addedRows >= pageSize) break;

                    var rowData = new List<object?>();
                    bool rowHasData = false;
                    foreach (var header in headers)
                    {
                        var origKey = colMapping![header];
                        object? val = null;
                        if (row.TryGetValue(origKey, out var vObj) && vObj != null)
                        {
                            // Whitespace-only cells stay null and do not make the row count as
                            // data.
                            if (!string.IsNullOrWhiteSpace(vObj.ToString()))
                            {
                                rowHasData = true;
                                val = ConvertValue(vObj);
                            }
                        }
                        rowData.Add(val);
                    }

                    // Because && short-circuits, currentRow is only incremented for rows with
                    // data. pageNumber is zero-based: page 2 with size 50 skips the first 100 data
                    // rows and keeps the next 50.
                    if (rowHasData && currentRow++ >= skip)
                    {
                        pageRows.Add(rowData);
                        addedRows++;
                    }
                }

                // When no header is found, the response is still a success but has empty headers,
                // no rows, and null TotalRows and TotalCols.
                return new LocalFileGetSheetPageResponse
                {
                    Success = true,
                    Headers = headers ?? new List<string>(),
                    Rows = pageRows,
                    TotalRows = headers != null ? totalRows : null,
                    TotalCols = headers?.Count
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler página: {FilePath}", filePath);
                return new LocalFileGetSheetPageResponse { Success = false, Error = ex.Message };
            }
        });
    }

    private string? ResolveSheetName(IList<string> sheetNames, string? sheetId)
    {
        // Picks the sheet to read: the first sheet when no id is given, the sheet at that position
        // when the id parses as an in-range number, otherwise the id itself if it equals a sheet
        // name, else null. Example: with sheets Data and Summary, id 1 gives Summary, ids 5 and
        // Other give null, and id Data gives Data.
        if (sheetNames.Count == 0) return null;
        if (string.IsNullOrEmpty(sheetId)) return sheetNames[0];

        if (int.TryParse(sheetId, out var idx) && idx >= 0 && idx < sheetNames.Count)
            return sheetNames[idx];

        return sheetNames.Contains(sheetId) ? sheetId : null;
    }

    private int? GetTotalRows(string filePath, int sheetIndex)
    {
        // Reads the sheet dimensions and returns the chosen sheet's row count minus one. A
        // sheetIndex past the dimension list gives 0, and an exception from reading or indexing
        // the dimensions gives null, which the page response passes on as TotalRows.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var dims = MiniExcel.GetSheetDimensions(fs);
            return dims.Count > sheetIndex ? dims[sheetIndex].Rows.Count - 1 : 0;
        }
        catch { return null; }
    }

    public async Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath)
    {
        // Runs on a thread-pool thread; each sheet's id is its zero-based position as text, which
        // ResolveSheetName parses as an index.
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(filePath))
                    return new LocalFileListSheetsResponse { Success = false, Error = $"Arquivo não encontrado: {filePath}" };

                // GetSheetNames é muito rápido pois só lê o XML de metadados, não carrega dados
                var sheetNames = MiniExcel.GetSheetNames(filePath);

                // Mapeia para SheetInfo. O ID é o índice (0, 1, 2...) pois os métodos de leitura preferem Index.
                var sheets = sheetNames
                    .Select((name, index) => new MeasureApi.Models.SheetInfo
                    {
                        SheetId = index.ToString(), // Usamos índice como ID para facilitar a leitura depois
                        Name = name
                    })
                    .ToList();

                _logger.LogInformation("Listadas {Count} abas do arquivo Excel: {FilePath}", sheets.Count, filePath);

                return new LocalFileListSheetsResponse { Success = true, Sheets = sheets };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao listar abas do arquivo Excel: {FilePath}", filePath);
                return new LocalFileListSheetsResponse { Success = false, Error = $"Erro ao listar abas: {ex.Message}" };
            }
        });
    }

    private object? ConvertValue(object? value)
    {
        // Default conversion for columns without a configured type. Native doubles, dates, times
        // and booleans pass through unchanged, and int, long and decimal become double so numbers
        // share one type. Numeric text is not parsed and stays a string. Any other type becomes
        // its ToString text.
        if (value == null) return null;

        switch (value)
        {
            case double d: return d;
            case DateTime dt: return dt;
            case TimeSpan ts: return ts;
            case bool b: return b;
            case int i: return (double)i;
            case long l: return (double)l;
            case decimal m: return (double)m;

            case string text:
                if (text.Length == 0)
                    return null;

                // Order matters: any text with a colon is tried as a TimeSpan first, so a value
                // like 10:30 becomes a TimeSpan before the date check can see it.
                if (text.Contains(':') && TimeSpan.TryParse(text, out var parsedTime))
                    return parsedTime;

                //escape strings that start with a letter for performance
                if (char.IsLetter(text[0]))
                    return text;

                // Dates are only tried for text of 6 to 25 characters that contains a slash, dash
                // or colon. The parse uses the current culture, so the same day and month text can
                // give different dates under different cultures.
                if (text.Length >= 6 && text.Length <= 25 && (text.Contains('/') || text.Contains('-') || text.Contains(':')) && DateTime.TryParse(text, out var parsedDate))
                    return parsedDate;

                if (bool.TryParse(text, out var parsedBool))
                    return parsedBool;

                return text;

            default:
                return value.ToString();
        }
    }

    private object? ParseString(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        char first = text[0];
        if ((char.IsDigit(first) || first == '-' || first == '+' || first == '.') &&
            double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
            return number;

        if (text.Length > 5 && text.Length < 30 && DateTime.TryParse(text, out var dt))
            return dt;

        if (bool.TryParse(text, out var b))
            return b;

        return text;
    }
}
