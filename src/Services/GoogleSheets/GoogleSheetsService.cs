/*
 * Reads a rectangular block of a Google Sheets tab and returns its header names and typed row
 * values. GetSheetDataAsync validates the input and consults a cache keyed by an MD5 of the
 * spreadsheet, tab and start cell. It then builds a SheetsService whose requests carry the
 * caller's access token. It reads the header row, widens the column count from grid metadata,
 * counts the data rows and samples number formats to type each column. Finally it pages through
 * the data, converting cells by column type. Every API call goes through
 * CallSheetsApiWithRetryAsync, and any exception ends as a result with Success=false.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Services;
using MeasureApi.Models;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging;
using GoogleData = Google.Apis.Sheets.v4.Data;

namespace MeasureApi.Services.GoogleSheets;

/// <summary>
/// Stateless apart from the logger; each call builds and disposes its own SheetsService, so calls
/// do not share connection or token state.
/// </summary>
public class GoogleSheetsService : IGoogleSheetsService
{
    private readonly ILogger<GoogleSheetsService> _logger;
    /// <summary>
    /// Equals 3,600,000 ms. A cached entry whose age reaches this value is ignored and the sheet is
    /// read again from the API.
    /// </summary>
    private const int CACHE_TTL_MS = 3600 * 1000; // 1 hora em milissegundos
    /// <summary>
    /// Maximum rows per data request. For example, 60,000 data rows starting at row 2 are read as
    /// 2–25001, 25002–50001 and 50002–60001.
    /// </summary>
    private const int PAGE_SIZE = 25000;

    public GoogleSheetsService(ILogger<GoogleSheetsService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Lê dados do Google Sheets com base em autenticação OAuth fornecida.
    /// </summary>
    public async Task<GoogleSheetsReadResult> GetSheetDataAsync(
        string spreadsheetId,
        string sheetName,
        string startCell,
        GoogleSheetsTokens tokens,
        bool forceRefresh = false,
        string? dbPath = null)
    {
        // Any exception below, including the authentication exception raised by the retry helper,
        // is caught at the end and returned as Error with Success=false.
        try
        {
            // These checks return before any cache lookup or API call is made.
            if (string.IsNullOrEmpty(spreadsheetId))
            {
                return new GoogleSheetsReadResult { Success = false, Error = "spreadsheetId não informado!" };
            }

            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
            {
                return new GoogleSheetsReadResult { Success = false, Error = "Tokens do Google Sheets não fornecidos" };
            }

            // Usa A1 como célula inicial padrão
            startCell ??= "A1";

            // Cria o fingerprint e o hash para o cache
            string fingerprint = CreateFingerprint(spreadsheetId, sheetName, startCell, tokens);
            // The key ignores the tokens, so forceRefresh is the only way to skip a lookup for the
            // same spreadsheet, tab and start cell.
            string cacheKey = ComputeMD5Hash(fingerprint);

            // Lê o cache antes de chamar a API
            if (!forceRefresh)
            {
                var cached = await GetCacheDataAsync(dbPath, cacheKey);
                if (cached != null)
                {
                    // Age is measured against UtcNow, so the stored Timestamp must be in UTC for
                    // the TTL comparison to be meaningful.
                    var age = DateTime.UtcNow - cached.Timestamp;
                    if (age.TotalMilliseconds < CACHE_TTL_MS)
                    {
                        _logger.LogInformation("Dados do Google Sheets recuperados do cache: {CacheKey}", cacheKey);
                        return new GoogleSheetsReadResult
                        {
                            Success = true,
                            Fields = cached.Fields,
                            Rows = cached.Rows,
                            FromCache = true
                        };
                    }
                }
            }

            // Cria o serviço do Google Sheets com Bearer token
            using var service = CreateSheetsService(tokens);

            // Converte o startCell para índice numérico
            var (headerStartCol, headerRowIndex) = ParseCellRef(startCell);

            // Buscar cabeçalho separadamente para saber quantas colunas temos
            var headerRange = $"'{sheetName.Replace("'", "''")}'!{headerRowIndex + 1}:{headerRowIndex + 1}";
            // The whole sheet row is read from column A. For example, "C5" parses to (2,4), giving
            // row range 5:5. Single quotes in the tab name are doubled, so Q1's becomes 'Q1''s'.
            // Columns left of the start cell are kept until the end so that indexes match the
            // data, which is also read from column A.
            var headerRequest = service.Spreadsheets.Values.Get(spreadsheetId, headerRange);

            var headerResponse = await CallSheetsApiWithRetryAsync(headerRequest.ExecuteAsync);
            var headerRows = headerResponse.Values;

            List<string> rawHeaders;
            // The `is var` pattern always matches; only the null check decides the branch. Null
            // cells become "" so header positions stay aligned with cell positions.
            if (headerRows?.FirstOrDefault() is var firstHeaderRow && firstHeaderRow != null)
            {
                rawHeaders = firstHeaderRow.Select(v => v?.ToString() ?? "").ToList();
            }
            else
            {
                rawHeaders = new List<string>();
            }
            
            // An empty header row ends the read with a successful but empty result, and no further
            // API calls are made.
            if (rawHeaders.Count == 0)
            {
                return new GoogleSheetsReadResult
                {
                    Success = true,
                    Fields = new List<string>(),
                    Rows = new List<List<object>>()
                };
            }

            // Guarda o número de colunas definido pelos cabeçalhos
            // Vai ser o tamanho da linha para garantir que todas as linhas se ajustem às colunas
            int columnCount = rawHeaders.Count;

            // Tenta obter o gridProperties para ver se há mais colunas definidas na planilha (mesmo vazias)
            try
            {
                // The field mask limits the response to sheet properties. The Sheets API omits
                // trailing empty cells from value ranges, so the grid's column count can be wider
                // than the header that was returned.
                var meta = service.Spreadsheets.Get(spreadsheetId);
                meta.Fields = "sheets.properties";
                var metaResponse = await CallSheetsApiWithRetryAsync(meta.ExecuteAsync);
                
                // Encontra a planilha pelo nome
                var sheet = metaResponse.Sheets?.FirstOrDefault(s => s.Properties?.Title == sheetName);
                var gridColCount = sheet?.Properties?.GridProperties?.ColumnCount;
                
                // The count can only grow here; a grid narrower than the header leaves the header
                // width in place.
                if (gridColCount.HasValue && gridColCount.Value > columnCount)
                {
                    columnCount = gridColCount.Value;
                }
            }
            catch (Exception ex)
            {
                // Metadata failure is not fatal; the header length stays as the column count.
                _logger.LogWarning(ex, "Não foi possível obter gridProperties da planilha, usando comprimento do cabeçalho");
            }

            // Preenche os cabeçalhos vazios com string vazia até o limite definido
            while (rawHeaders.Count < columnCount)
            {
                // Padding keeps fields and every processed row at exactly columnCount entries.
                rawHeaders.Add("");
            }

            // Converte o columnCount total para notação de letras (ex: 5 colunas = "E", 31 colunas = "AE")
            var columnEnd = ToColumnName(columnCount);

            // Lê os dados sem cabeçalho para contar as linhas
            var dataRange = $"'{sheetName.Replace("'", "''")}'!A{headerRowIndex + 2}:{columnEnd}";
            // This single unpaged request fetches the whole data block only to count its rows.
            // With the header on row 1 and 31 columns, the range is A2:AE.
            var dataCountRequest = service.Spreadsheets.Values.Get(spreadsheetId, dataRange);
            dataCountRequest.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;

            var dataCountResponse = await CallSheetsApiWithRetryAsync(dataCountRequest.ExecuteAsync);
            // This count sets lastRow for paging below. Rows past the last row the API returns are
            // never requested.
            int totalRows = dataCountResponse.Values?.Count ?? 0;

            if (totalRows == 0)
            {
                // Retorna vazio mas com os campos que veio do cabeçalho
                var normFields = FieldNormalizer.NormalizeFieldNames(rawHeaders);
                return new GoogleSheetsReadResult
                {
                    Success = true,
                    Fields = normFields,
                    Rows = new List<List<object>>()
                };
            }

            // Detecta o tipo de cada coluna a partir do numberFormat da API do Google Sheets
            var columnTypes = await GetColumnTypesAsync(
                service, 
                spreadsheetId, 
                sheetName, 
                headerRowIndex, 
                columnCount,
                totalRows // Limita a quantidade de linhas verificadas
            );

            var allRows = new List<List<object>>();
            // Sheet rows are 1-based. With the header at index 0 and 100 data rows, data spans
            // rows 2 to 101.
            int currentStartRow = headerRowIndex + 2;
            int lastRow = headerRowIndex + 1 + totalRows;

            // Lê os dados do sheet
            while (currentStartRow <= lastRow)
            {
                // Clamps the final page so no request goes past lastRow.
                int currentEndRow = Math.Min(currentStartRow + PAGE_SIZE - 1, lastRow);
                var pageDataRange = $"'{sheetName.Replace("'", "''")}'!A{currentStartRow}:{columnEnd}{currentEndRow}";
                
                var pageRequest = service.Spreadsheets.Values.Get(spreadsheetId, pageDataRange);
                pageRequest.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;
                // With UNFORMATTEDVALUE and SERIALNUMBER, date cells arrive as plain serial
                // numbers. The column-type logic below turns them into DateTime.
                pageRequest.DateTimeRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.DateTimeRenderOptionEnum.SERIALNUMBER;

                var pageResponse = await CallSheetsApiWithRetryAsync(pageRequest.ExecuteAsync);
                var pageData = pageResponse.Values;
                
                // Debug: log da primeira página para verificar formato dos dados
                if (allRows.Count == 0 && pageData != null && pageData.Count > 0)
                {
                    // Runs only for the first page that has rows, since allRows is still empty
                    // then.
                    _logger.LogInformation(
                        "Primeira página recebida: {RowCount} linhas. Primeira linha tem {ColCount} colunas. Primeira célula: {FirstCell} (tipo: {FirstCellType})",
                        pageData.Count,
                        pageData[0]?.Count ?? 0,
                        pageData[0]?.FirstOrDefault(),
                        pageData[0]?.FirstOrDefault()?.GetType().Name ?? "null"
                    );
                }

                if (pageData != null)
                {
                    // The offset is captured before the Select runs, so actualRowIndex counts
                    // across pages. The per-cell diagnostic logs therefore fire only for the first
                    // three data rows overall.
                    var rowIndexOffset = allRows.Count;
                    var page = pageData.Select((row, rowIndexInPage) =>
                    {
                        var actualRowIndex = rowIndexOffset + rowIndexInPage;
                        var processedRow = new List<object>();
                        // Each output row has exactly columnCount cells. Positions beyond what the
                        // API returned for that row become null.
                        for (int i = 0; i < columnCount; i++)
                        {
                            if (i < row.Count)
                            {
                                var value = row[i];
                                // columnTypes normally has columnCount entries; UNKNOWN is a guard
                                // for shorter lists.
                                var columnType = i < columnTypes.Count ? columnTypes[i] : "UNKNOWN";
                                
                                // Log detalhado para diagnóstico (apenas primeiras linhas para não poluir logs)
                                if (actualRowIndex < 3 && i < 30)
                                {
                                    _logger.LogInformation(
                                        "Processando linha {RowIndex}, coluna {ColIndex}, Tipo detectado: {Type}, Valor bruto: '{Value}', Tipo do valor: {ValueType}, Tamanho da linha: {RowSize}",
                                        actualRowIndex, i, columnType, value ?? "(null)", value?.GetType().Name ?? "null", row.Count
                                    );
                                }
                                
                                // Null stays null in every column type.
                                if (value == null)
                                {
                                    processedRow.Add(null);
                                    continue;
                                }

                                // Whitespace-only strings become null. Numeric-looking strings are
                                // converted only in DATE, DATE_TIME or NUMBER columns; all other
                                // strings are kept as is.
                                if (value is string strValue)
                                {
                                    // Se for string vazia
                                    if (string.IsNullOrWhiteSpace(strValue))
                                    {
                                        if (actualRowIndex < 3)
                                        {
                                            _logger.LogWarning(
                                                "String vazia encontrada para tipo {Type} na linha {RowIndex}, coluna {ColIndex}. Pode ser um problema com a API retornando valor incorreto.",
                                                columnType, actualRowIndex, i
                                            );
                                        }
                                        processedRow.Add(null);
                                        continue;
                                    }
                                    
                                    // Se o tipo for DATE ou DATE_TIME, tentar converter string para número e depois para data
                                    if (columnType == "DATE" || columnType == "DATE_TIME" || columnType == "NUMBER")
                                    {
                                        // Tentar converter string para número primeiro
                                        if (double.TryParse(strValue, System.Globalization.NumberStyles.Any, 
                                            System.Globalization.CultureInfo.InvariantCulture, out var numFromStr))
                                        {
                                            // The same 1–99999 serial window as
                                            // ConvertGSheetDateToDateTime. For example, "45291" in
                                            // a DATE column becomes a DateTime, "150000" stays the
                                            // double 150000, and "3.5" in a NUMBER column becomes
                                            // 3.5.
                                            if (numFromStr >= 1 && numFromStr < 100000 && (columnType == "DATE" || columnType == "DATE_TIME"))
                                            {
                                                var dateValue = ConvertGSheetDateToDateTime(numFromStr);
                                                processedRow.Add(dateValue is DateTime ? dateValue : numFromStr);
                                                continue;
                                            }
                                            else
                                            {
                                                processedRow.Add(numFromStr);
                                                continue;
                                            }
                                        }
                                    }
                                    
                                    // Se não conseguir converter ou não for tipo especial, manter como string
                                    processedRow.Add(value);
                                    continue;
                                }

                                // Tenta converter para número primeiro
                                double? numValue = null;
                                // The numeric CLR types are all widened to double, so a long cell
                                // comes out as a double. Values of any other type skip to the
                                // non-numeric branch.
                                if (value is double d)
                                    numValue = d;
                                else if (value is int n)
                                    numValue = n;
                                else if (value is long l)
                                    numValue = l;
                                else if (value is decimal dec)
                                    numValue = (double)dec;
                                else if (value is float f)
                                    numValue = f;

                                if (numValue.HasValue)
                                {
                                    // Se o tipo é DATE ou DATE_TIME, converte de número serial Gsheets para DateTime
                                    if (columnType == "DATE" || columnType == "DATE_TIME")
                                    {
                                        // The conversion returns either a DateTime or the input
                                        // double; the check below keeps the number when no date
                                        // was produced.
                                        var dateValue = ConvertGSheetDateToDateTime(numValue.Value);
                                        if (actualRowIndex < 3)
                                        {
                                            _logger.LogInformation(
                                                "Conversão de data: Serial={Serial}, Resultado={Result}, Tipo resultado={ResultType}",
                                                numValue.Value, dateValue, dateValue?.GetType().Name ?? "null"
                                            );
                                        }
                                        processedRow.Add(dateValue is DateTime ? dateValue : numValue.Value);
                                        continue;
                                    }
                                }

                                // Se não é número convertido, verifica se já é um DateTime
                                if (!numValue.HasValue)
                                {
                                    // DateTime values pass through unchanged. Any other
                                    // non-numeric, non-string value is kept as returned, with a
                                    // warning for date-typed columns in the first rows.
                                    if (value is DateTime dt)
                                    {
                                        processedRow.Add(dt);
                                    }
                                    else
                                    {
                                        // Se é tipo DATE mas valor não foi convertido, fica como string ou log de aviso
                                        if (actualRowIndex < 3)
                                        {
                                            if (columnType == "DATE" || columnType == "DATE_TIME")
                                            {
                                                _logger.LogWarning(
                                                    "Valor não convertido para data na linha {RowIndex}, coluna {ColIndex}. Tipo: {Type}, Valor: {Value}, Tipo do valor: {ValueType}",
                                                    actualRowIndex, i, columnType, value, value?.GetType().Name ?? "null"
                                                );
                                            }
                                        }
                                        processedRow.Add(value);
                                    }
                                }
                                else
                                {
                                    // Número normal
                                    processedRow.Add(numValue.Value);
                                }
                            }
                            else
                            {
                                // Fills positions missing from a short row so that all rows share
                                // the same width.
                                processedRow.Add(null);
                            }
                        }
                        return processedRow;
                    }).ToList();

                    allRows.AddRange(page);
                }

                // Advancing by PAGE_SIZE starts the next page right after currentEndRow, because
                // each window is inclusive.
                currentStartRow += PAGE_SIZE;
            }

            // Normalization runs on the full-width header list, before columns left of the start
            // cell are removed.
            var normalizedFields = FieldNormalizer.NormalizeFieldNames(rawHeaders);

            // Remove colunas do lado esquerdo se houver startCell em outra coluna
            if (headerStartCol > 0)
            {
                // For "C5", headerStartCol is 2, so columns A and B are dropped from the fields
                // and from every row. Column types were already applied by full-width index, so
                // they stay aligned.
                normalizedFields = normalizedFields.Skip(headerStartCol).ToList();
                allRows = allRows.Select(row => row.Skip(headerStartCol).ToList()).ToList();
            }

            var resultData = new GoogleSheetsReadResult
            {
                Success = true,
                Fields = normalizedFields,
                Rows = allRows
            };

            // Salva no cache
            await SaveCacheDataAsync(dbPath, cacheKey, normalizedFields, allRows);

            return resultData;
        }
        catch (Exception ex)
        {
            // Any failure, from API calls, parsing or conversion, ends here as an unsuccessful
            // result carrying the exception message.
            _logger.LogError(ex, "Erro ao obter dados do Google Sheets: {SpreadsheetId}, {SheetName}", spreadsheetId, sheetName);
            return new GoogleSheetsReadResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// No Google credential object is used; authentication comes only from the interceptor's
    /// Authorization header. A null token becomes an empty string, and the token type defaults to
    /// Bearer.
    /// </summary>
    private SheetsService CreateSheetsService(GoogleSheetsTokens tokens)
    {
        var interceptor = new TokenInterceptor(tokens.AccessToken ?? "", tokens.TokenType ?? "Bearer");
        
        var httpClientFactory = new CustomHttpClientFactory(interceptor);

        // Cria o serviço do Google Sheets com o interceptor para o Bearer header
        var initializer = new BaseClientService.Initializer
        {
            ApplicationName = "BranoNor Measure API",
            HttpClientFactory = httpClientFactory
        };

        return new SheetsService(initializer);
    }

    /// <summary>
    /// Re-invokes the same delegate up to maxRetries times. Authentication errors stop at once,
    /// recoverable errors wait with exponential backoff, and all other errors are rethrown on the
    /// first failure.
    /// </summary>
    private async Task<T> CallSheetsApiWithRetryAsync<T>(
        Func<Task<T>> apiCall,
        int maxRetries = 5,
        int initialDelayMs = 1000)
    {
        int attempt = 0;
        while (attempt < maxRetries)
        {
            try
            {
                return await apiCall.Invoke();
            }
            catch (Exception ex)
            {
                // Verifica se é erro recuperável (429 Too Many Requests, erros de servidor ou limite de cota)
                var status = (ex as Google.GoogleApiException)?.HttpStatusCode;
                // 429 is detected from the GoogleApiException status code. 500, 503 and
                // quota-related 403 errors are detected only by substrings in the exception
                // message.
                bool isRecoverable = status == System.Net.HttpStatusCode.TooManyRequests || 
                                     ex.Message.Contains("500") || 
                                     ex.Message.Contains("503") ||
                                     (ex.Message.Contains("403") && (ex.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase) || 
                                                                     ex.Message.Contains("quota exceeded", StringComparison.OrdinalIgnoreCase) || 
                                                                     ex.Message.Contains("userRateLimitExceeded", StringComparison.OrdinalIgnoreCase)));

                // Erro de token expirado ou inválido não é recuperável por retry normal
                bool isAuthError = status == System.Net.HttpStatusCode.Unauthorized || 
                                   (ex.Message.Contains("403") && ex.Message.Contains("invalid_token"));

                // Authentication is checked before recoverability. A 401, or a 403 mentioning
                // invalid_token, replaces the original exception with one whose message asks for a
                // new Google login.
                if (isAuthError)
                {
                    throw new Exception("Falha na autenticação. É necessário fazer login no Google novamente.");
                }

                if (isRecoverable && attempt < maxRetries - 1)
                {
                    // With the defaults, the waits before attempts 2 to 5 are 1000, 2000, 4000 and
                    // 8000 ms, each plus a random 0–999 ms. A failure on the fifth attempt goes to
                    // the rethrow.
                    var backoffTime = (int)(Math.Pow(2, attempt) * initialDelayMs + new Random().Next(0, 1000));
                    _logger.LogWarning(
                        "Chamada à API do Sheets falhou (tentativa {Attempt}/{MaxRetries}) com erro: {Error}. Tentando novamente em {BackoffTime}ms...",
                        attempt + 1, maxRetries, ex.Message, backoffTime
                    );
                    await Task.Delay(backoffTime);
                    attempt++;
                }
                else
                {
                    _logger.LogError(
                        "Chamada à API do Sheets falhou após {Attempt} tentativas ou com erro não recuperável: {Error}",
                        attempt + 1, ex.Message
                    );
                    // A bare throw keeps the original exception and its stack for the caller's
                    // catch.
                    throw;
                }
            }
        }

        // The loop always returns or throws, so this line is reached only when maxRetries is 0 or
        // less.
        throw new Exception("Número máximo de tentativas atingido para chamada à API do Sheets.");
    }

    /// <summary>
    /// Attaches the caller's access token to each outgoing Sheets request, in place of a Google
    /// credential.
    /// </summary>
    private class TokenInterceptor : Google.Apis.Http.IHttpExecuteInterceptor
    {
        private readonly string _accessToken;
        private readonly string _tokenType;

        public TokenInterceptor(string accessToken, string tokenType)
        {
            _accessToken = accessToken;
            _tokenType = tokenType;
        }

        public Task InterceptAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Overwrites any existing Authorization header, so retried requests carry the same
            // token again.
            request.Headers.Authorization = new AuthenticationHeaderValue(_tokenType, _accessToken);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds the library's default HTTP client and adds the token interceptor to its message
    /// handler, so every request from the SheetsService is authenticated.
    /// </summary>
    private class CustomHttpClientFactory : Google.Apis.Http.IHttpClientFactory
    {
        private readonly Google.Apis.Http.IHttpExecuteInterceptor _interceptor;

        public CustomHttpClientFactory(Google.Apis.Http.IHttpExecuteInterceptor interceptor)
        {
            _interceptor = interceptor;
        }

        public Google.Apis.Http.ConfigurableHttpClient CreateHttpClient(Google.Apis.Http.CreateHttpClientArgs args)
        {
            var factory = new Google.Apis.Http.HttpClientFactory();
            var client = factory.CreateHttpClient(args);
            client.MessageHandler.AddExecuteInterceptor(_interceptor);
            return client;
        }
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. For example, 28 gives
    /// (27%26=1 → B), then 27/26=1 → A, so "AB". A value of 0 or less returns "".
    /// </summary>
    private string ToColumnName(int columnNumber)
    {
        string colName = "";
        while (columnNumber > 0)
        {
            int modulo = (columnNumber - 1) % 26;
            colName = (char)(65 + modulo) + colName;
            columnNumber = (columnNumber - 1) / 26;
        }
        return colName;
    }

    /// <summary>
    /// Returns zero-based (column, row) indexes; for example, "c5" gives (2,4). Text that does not
    /// match letters followed by digits falls back to (0,0). A row number too large for int makes
    /// int.Parse throw, which the caller's catch turns into a failed result.
    /// </summary>
    private (int col, int row) ParseCellRef(string cellRef)
    {
        var match = System.Text.RegularExpressions.Regex.Match(cellRef.Trim(), @"^([A-Z]+)(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
            return (0, 0); // fallback para A1

        string colStr = match.Groups[1].Value.ToUpper();
        // Row "0" would give -1, so it is clamped to index 0.
        int rowIndex = Math.Max(0, int.Parse(match.Groups[2].Value) - 1);

        int colIndex = 0;
        foreach (char c in colStr)
        {
            // Letters accumulate in base 26 with A=1. For "AA", this gives 1, then 1*26+1=27,
            // which becomes index 26 after the minus one below.
            colIndex = colIndex * 26 + (c - 'A' + 1);
        }
        colIndex = Math.Max(0, colIndex - 1);

        return (colIndex, rowIndex);
    }

    /// <summary>
    /// Detecta os tipos de cada coluna a partir do numberFormat das primeiras linhas de dados
    /// </summary>
    private async Task<List<string>> GetColumnTypesAsync(
        SheetsService service, 
        string spreadsheetId, 
        string sheetName, 
        int headerRowIndex, 
        int columnCount, 
        int dataCount)
    {
        // Any failure here falls back to all columns UNKNOWN instead of failing the read. In every
        // path the returned list has exactly columnCount entries.
        try
        {
            // Pegamos algumas linhas de dados para detectar o formato de cada coluna
            const int MAX_ROWS_TO_CHECK = 5;
            // At most five data rows are sampled. Three data rows give 3 ranges, 100 give 5, and a
            // dataCount of 0 would still sample one row.
            int lastRowToCheck = Math.Max(1, dataCount);
            int rowsToCheck = Math.Min(MAX_ROWS_TO_CHECK, lastRowToCheck);
            
            var rangesToCheck = new List<string>();
            for (int rowOffset = 0; rowOffset < rowsToCheck; rowOffset++)
            {
                // Each sampled row is a separate full-row range, so the response holds one
                // GridData per range.
                rangesToCheck.Add($"'{sheetName.Replace("'", "''")}'!{(headerRowIndex + 2 + rowOffset)}:{(headerRowIndex + 2 + rowOffset)}");
            }
            
            var formatRequest = service.Spreadsheets.Get(spreadsheetId);
            formatRequest.Ranges = rangesToCheck;
            // The field mask limits the response to each cell's effective number format type and
            // leaves out values and other formatting.
            formatRequest.Fields = "sheets.data.rowData.values.effectiveFormat.numberFormat.type";
            
            var formatResponse = await CallSheetsApiWithRetryAsync(() => formatRequest.ExecuteAsync());
            var detectedTypes = new List<string>(); // Inicializa vazio mas vai preencher com pelo menos columnCount elementos
            
            // Busca pelo sheet correto
            Google.Apis.Sheets.v4.Data.Sheet? targetSheet = null;
            if (formatResponse.Sheets != null)
            {
                foreach (var sheet in formatResponse.Sheets)
                {
                    if (sheet.Properties?.Title == sheetName)
                    {
                        targetSheet = sheet;
                        break;
                    }
                }
                
                // Se não encontrou pelo nome, pega o primeiro (fallback)
                if (targetSheet == null && formatResponse.Sheets.Count > 0)
                {
                    // If the title lookup finds nothing, the first returned sheet is used.
                    targetSheet = formatResponse.Sheets[0];
                    _logger.LogWarning("Sheet '{SheetName}' não encontrado pelo nome na resposta, usando primeiro sheet disponível", sheetName);
                }
            }
            
            if (targetSheet?.Data != null)
            {
                // Inicializa detectedTypes com columnCount elementos "UNKNOWN"
                for (int i = 0; i < columnCount; i++)
                {
                    detectedTypes.Add("UNKNOWN");
                }
                
                // Encontra na metadata os tipos detectados para cada coluna
                // Cada GridData é uma linha, e os RowData dentro têm os valores
                foreach (var gridData in targetSheet.Data)
                {
                    // Each range is a single row, so only the first RowData of each GridData is
                    // read.
                    if (gridData?.RowData?[0]?.Values != null)
                    {
                        var rowDataValues = gridData.RowData[0].Values;
                        // Garante que não indexa além dos dados disponíveis na metadata
                        for (int j = 0; j < Math.Min(columnCount, rowDataValues.Count); j++)
                        {
                            var cellFormat = rowDataValues[j];
                            var numFormat = cellFormat?.EffectiveFormat?.NumberFormat;
                            
                            var numberFormatType = numFormat?.Type;
                            if (!string.IsNullOrEmpty(numberFormatType) && numberFormatType != "UNKNOWN")
                            {
                                // Se ainda não foi detectado ou é inconclusivo, usa este tipo
                                if (detectedTypes[j] == "UNKNOWN" || string.IsNullOrEmpty(detectedTypes[j]))
                                {
                                    detectedTypes[j] = numberFormatType;
                                }
                            }
                        }
                    }
                }
            }
            
            // Preenche o resto com "UNKNOWN" até que a lista tenha exatamente columnCount elementos
            // Isso garante que todas as colunas tenham um tipo, mesmo que não detectado
            while (detectedTypes.Count < columnCount)
            {
                detectedTypes.Add("UNKNOWN");
            }
            
            return detectedTypes;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Não foi possível obter tipos de coluna, usando UNKNOWN para todas");
            // Retorna UNKNOWN para todas
            return Enumerable.Repeat("UNKNOWN", columnCount).ToList();
        }
    }


    /// <summary>
    /// Converte data serial Gsheets (número de dias desde 1900-01-01) para DateTime
    /// </summary>
    private object ConvertGSheetDateToDateTime(double dateSerial)
    {
        // Datas serial do Gsheets são tipo "45291.5" para "2023-12-31 12:00"
        if (dateSerial >= 1 && dateSerial < 100000) // Range válido para datas
        {
            try
            {
                // FromOADate counts days from 1899-12-30. Serial 1 gives 1899-12-31, which fails
                // the year check and is returned as a number. Serial 2 gives 1900-01-01 and is
                // accepted.
                var dt = DateTime.FromOADate(dateSerial);
                // Verifica se é uma data válida (dentro de um range razoável)
                if (dt.Year >= 1900 && dt.Year <= 2200)
                {
                    return dt;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Erro ao converter data serial {DateSerial} para DateTime", dateSerial);
            }
        }
        // Returns the input double when it is outside the window, outside the year range or not
        // convertible. Callers test `is DateTime` to choose between the two results.
        return dateSerial;
    }

    /// <summary>
    /// Serialized as JSON with the three property names, so any textual difference, such as "a1"
    /// versus "A1", gives a different cache key.
    /// </summary>
    private string CreateFingerprint(string spreadsheetId, string sheetName, string startCell, GoogleSheetsTokens tokens)
    {
        // Omitindo o accessToken e refreshToken do fingerprint
        // Só o ID da planilha, aba e célula inicial.
        var fingerprintObj = new
        {
            spreadsheetId,
            sheetName,
            startCell
        };
        return System.Text.Json.JsonSerializer.Serialize(fingerprintObj);
    }

    private string ComputeMD5Hash(string input)
    {
        using var md5 = MD5.Create();
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        byte[] hashBytes = md5.ComputeHash(inputBytes);
        // The 16-byte hash is joined without dashes and lowercased, giving a 32-character hex key.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }

    private async Task<CachedSheetData?> GetCacheDataAsync(string? dbPath, string cacheKey)
    {
        return null;
    }

    /// <summary>
    /// The shape stored under a cache key. Timestamp drives the TTL comparison in
    /// GetSheetDataAsync.
    /// </summary>
    private class CachedSheetData
    {
        public List<string> Fields { get; set; } = new();
        public List<List<object>> Rows { get; set; } = new();
        public DateTime Timestamp { get; set; }
    }

    private async Task SaveCacheDataAsync(string? dbPath, string cacheKey, List<string> fields, List<List<object>> rows)
    {
    }
}
