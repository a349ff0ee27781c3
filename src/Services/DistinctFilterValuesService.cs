using MeasureApi.Models;
using MeasureApi.Services.Database;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using System.Linq;

namespace MeasureApi.Services;

/// <summary>
/// Returns up to MaxResults value/label pairs for a filter. Database connections run SQL and are
/// cached; other connection types fetch all rows and dedupe in memory without caching.
/// </summary>
public class DistinctFilterValuesService : IDistinctFilterValuesService
{
    private readonly IDataFetcherFactory _fetcherFactory;
    private readonly IDatabaseService _databaseService;
    private readonly IFieldProcessor _fieldProcessor;
    private readonly ICacheService? _cacheService;
    private readonly ILogger<DistinctFilterValuesService> _logger;
    /// <summary>
    /// Cap on distinct values returned by every path. The 200 used in the in-memory path caps raw
    /// rows read, not values returned.
    /// </summary>
    private const int MaxResults = 100;
    /// <summary>
    /// 30 × 60 × 1000 = 1,800,000 ms.
    /// </summary>
    private const int CacheTtlMs = 30 * 60 * 1000; // 30 minutos

    /// <summary>
    /// The cache is optional; when it is null every request goes to the source.
    /// </summary>
    public DistinctFilterValuesService(
        IDataFetcherFactory fetcherFactory,
        IDatabaseService databaseService,
        IFieldProcessor fieldProcessor,
        ILogger<DistinctFilterValuesService> logger,
        ICacheService? cacheService = null)
    {
        _fetcherFactory = fetcherFactory;
        _databaseService = databaseService;
        _fieldProcessor = fieldProcessor;
        _cacheService = cacheService;
        _logger = logger;
    }

    /// <summary>
    /// Never throws. Validation failures and exceptions both come back as Success = false with the
    /// elapsed time.
    /// </summary>
    public async Task<GetDistinctFilterValuesResponse> GetDistinctFilterValuesAsync(GetDistinctFilterValuesRequest request)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            // Validar request
            if (request.Profile == null)
            {
                return CreateErrorResponse("Configuração de perfil não fornecida", startTime);
            }

            if (request.Cube == null)
            {
                return CreateErrorResponse("Configuração de cubo não fornecida", startTime);
            }

            if (string.IsNullOrEmpty(request.ValueField) || string.IsNullOrEmpty(request.LabelField))
            {
                return CreateErrorResponse("ValueField e LabelField são obrigatórios", startTime);
            }

            var connectionType = request.Profile.ConnectionType;
            if (connectionType == null)
            {
                return CreateErrorResponse("Tipo de conexão não informado", startTime);
            }

            // Normalizar nomes de campos (removendo caracteres especiais se necessário)
            var valueField = SanitizeFieldName(request.ValueField.Trim());
            // Only letters, digits, '_', '.' and '>' survive, so "Nome Cliente" becomes
            // "NomeCliente". These names go into SQL text unescaped apart from the quoting in the
            // builders.
            var labelField = SanitizeFieldName(request.LabelField.Trim());

            // A name made only of other characters becomes empty here.
            if (string.IsNullOrEmpty(valueField) || string.IsNullOrEmpty(labelField))
            {
                return CreateErrorResponse("Nomes de campos inválidos após sanitização", startTime);
            }

            _logger.LogInformation(
                "Buscando valores distintos - Tipo: {ConnectionType}, ValueField: {ValueField}, LabelField: {LabelField}",
                connectionType.Value, valueField, labelField);

            List<DistinctFilterValue> distinctValues;

            // Processar baseado no tipo de conexão
            if (connectionType.Value == ConnectionType.Database)
            {
                distinctValues = await GetDistinctValuesFromDatabaseAsync(request, valueField, labelField);
            }
            else
            {
                distinctValues = await GetDistinctValuesFromOtherSourcesAsync(request, valueField, labelField);
            }

            var executionTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            _logger.LogInformation(
                "Valores distintos obtidos: {Count} valores em {Time}ms",
                distinctValues.Count, executionTime);

            return new GetDistinctFilterValuesResponse
            {
                Success = true,
                Data = distinctValues,
                ExecutionTimeMs = executionTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao obter valores distintos");
            // The exception message is passed through to the caller in the response.
            return CreateErrorResponse($"Erro interno: {ex.Message}", startTime);
        }
    }

    /// <summary>
    /// Busca valores distintos de uma query SQL
    /// </summary>
    private async Task<List<DistinctFilterValue>> GetDistinctValuesFromDatabaseAsync(
        GetDistinctFilterValuesRequest request,
        string valueField,
        string labelField)
    {
        if (request.Cube?.Query == null)
        {
            throw new ArgumentException("Query SQL não fornecida no cubo");
        }

        if (request.Profile?.DbConnectionSettings == null)
        {
            throw new ArgumentException("Configurações de banco de dados não encontradas");
        }

        // Usar a query diretamente do cubo - NÃO modificar
        var baseQuery = request.Cube.Query.TrimEnd(';', ' ');

        var dbType = request.Profile.DbConnectionSettings.DatabaseType;

        // Gerar chave de cache baseada nos parâmetros da requisição
        var cacheKey = GenerateDistinctValuesCacheKey(request, valueField, labelField);

        // Tentar buscar do cache primeiro
        if (_cacheService != null)
        {
            // The cache is checked before any query. The key covers the raw cube query, both
            // sanitized fields, connection target and profile/cube ids, so a change in any of them
            // misses.
            var cachedResult = await _cacheService.GetAsync(cacheKey, CacheTtlMs);
            
            if (cachedResult != null)
            {
                _logger.LogDebug("Valores distintos recuperados do cache: {CacheKey}", cacheKey);
                
                // Converter resultado cacheado para lista de DistinctFilterValue
                return ConvertDataFetchResultToDistinctValues(cachedResult);
            }
        }

        // Tentar usar SELECT DISTINCT direto primeiro
        List<DistinctFilterValue> distinctValues;
        
        try
        {
            // Opção 1: Usar SELECT DISTINCT na query existente
            // Isso é mais eficiente quando a query suporta DISTINCT diretamente
            var distinctValuesResult = await TryExecuteDistinctQueryAsync(
                baseQuery, valueField, labelField, dbType, request.Profile.DbConnectionSettings);

            // An empty DISTINCT result is not cached and is not returned. It falls through to the
            // in-memory path, so a column with no values always costs a second query.
            if (distinctValuesResult != null && distinctValuesResult.Count > 0)
            {
                distinctValues = distinctValuesResult;
                
                // Salvar no cache
                if (_cacheService != null)
                {
                    var cacheResult = ConvertDistinctValuesToDataFetchResult(distinctValues);
                    await _cacheService.SetAsync(cacheKey, cacheResult, CacheTtlMs);
                    _logger.LogDebug("Valores distintos salvos no cache: {CacheKey}", cacheKey);
                }
                
                return distinctValues;
            }
        }
        catch (Exception ex)
        {
            // Any failure here (bad syntax, an unknown column, missing aliases) is only logged as
            // a warning. The request still gets an answer from the in-memory path.
            _logger.LogWarning(ex, "Falha ao executar DISTINCT via SQL, tentando processamento em memória");
        }

        // Opção 2: Executar query original e processar em memória
        // Isso é necessário para queries com GROUP BY ou outras cláusulas complexas
        _logger.LogInformation("Usando processamento em memória para query complexa");
        // Unlike the SQL DISTINCT branch, this result is cached even when empty. An empty list is
        // then served from cache for the full TTL.
        distinctValues = await GetDistinctValuesFromComplexQueryAsync(
            baseQuery, valueField, labelField, request.Profile.DbConnectionSettings);

        // Salvar no cache
        if (_cacheService != null)
        {
            var cacheResult = ConvertDistinctValuesToDataFetchResult(distinctValues);
            await _cacheService.SetAsync(cacheKey, cacheResult, CacheTtlMs);
            _logger.LogDebug("Valores distintos (fallback) salvos no cache: {CacheKey}", cacheKey);
        }

        return distinctValues;
    }

    /// <summary>
    /// Tenta executar query DISTINCT diretamente via SQL
    /// </summary>
    private async Task<List<DistinctFilterValue>?> TryExecuteDistinctQueryAsync(
        string baseQuery,
        string valueField,
        string labelField,
        DatabaseType? dbType,
        DbConnectionSettings dbSettings)
    {
        // Construir query DISTINCT baseada no tipo de banco
        var distinctQuery = BuildDistinctQuery(baseQuery, valueField, labelField, dbType);

        _logger.LogDebug("Executando query DISTINCT: {Query}", distinctQuery);

        // Executar query (o limite já está na query)
        var result = await _databaseService.ExecuteQueryAsync(
            dbSettings,
            distinctQuery,
            null);

        if (!result.Success)
        {
            throw new Exception(result.Error ?? "Erro ao executar query DISTINCT");
        }

        // Processar resultados (já vêm distintos da query)
        var distinctValues = new List<DistinctFilterValue>();

        // Encontrar índices dos campos
        var valueIndex = result.Fields.IndexOf("value");
        // Exact, case-sensitive lookup of the aliases written by the Build*DistinctQuery methods.
        // If the driver reports them in another case, this throws and the request moves to the
        // in-memory path.
        var labelIndex = result.Fields.IndexOf("label");

        if (valueIndex < 0 || labelIndex < 0)
        {
            throw new Exception("Campos 'value' ou 'label' não encontrados no resultado");
        }

        // Processar linhas já distintas
        foreach (var row in result.Rows)
        {
            if (row.Count > Math.Max(valueIndex, labelIndex))
            {
                distinctValues.Add(new DistinctFilterValue
                {
                    Value = row[valueIndex],
                    Label = row[labelIndex]?.ToString() ?? string.Empty
                });
            }
        }

        return distinctValues;
    }

    /// <summary>
    /// Constrói query DISTINCT baseada no tipo de banco de dados
    /// </summary>
    private string BuildDistinctQuery(string baseQuery, string valueField, string labelField, DatabaseType? dbType)
    {
        // Usar funções utilitárias para processar CTEs e query principal
        var (ctes, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);

        // Remover ORDER BY da query principal se existir
        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

        // Construir query final no formato: SELECT DISTINCT campo AS value, campo AS label FROM (query) com limite
        return dbType switch
        {
            DatabaseType.SQLServer => BuildSqlServerDistinctQuery(ctes, mainQuery, valueField, labelField),
            DatabaseType.PostgreSQL => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField),
            DatabaseType.MySQL => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, "`"),
            DatabaseType.OracleDB => BuildOracleDistinctQuery(ctes, mainQuery, valueField, labelField),
            DatabaseType.Firebird => BuildFirebirdDistinctQuery(ctes, mainQuery, valueField, labelField),
            DatabaseType.SAPHANA => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField),
            _ => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField)
        };
    }

    /// <summary>
    /// Constrói query DISTINCT para SQL Server
    /// </summary>
    private string BuildSqlServerDistinctQuery(string ctes, string mainQuery, string valueField, string labelField)
    {
        // SQL Server: SELECT DISTINCT TOP N value FROM (query principal) AS subquery
        var distinctQuery = $"SELECT DISTINCT TOP {MaxResults} [{valueField}] AS value, [{labelField}] AS label FROM ({mainQuery}) AS _sub_query_for_distinct";

        // Adicionar CTEs na frente se existirem
        if (!string.IsNullOrEmpty(ctes))
        {
            return ctes + " " + distinctQuery;
        }

        return distinctQuery;
    }

    /// <summary>
    /// Constrói query DISTINCT padrão (PostgreSQL, MySQL, etc.); MySQL passa a crase como aspas de identificador
    /// </summary>
    private string BuildStandardDistinctQuery(string ctes, string mainQuery, string valueField, string labelField, string quote = "\"")
    {
        // Formato: SELECT DISTINCT "valueField" AS value, "labelField" AS label FROM (query) AS _sub_query_for_distinct LIMIT N
        var distinctQuery = $"SELECT DISTINCT {quote}{valueField}{quote} AS value, {quote}{labelField}{quote} AS label FROM ({mainQuery}) AS _sub_query_for_distinct LIMIT {MaxResults}";

        // Adicionar CTEs na frente se existirem
        if (!string.IsNullOrEmpty(ctes))
        {
            return ctes + " " + distinctQuery;
        }

        return distinctQuery;
    }

    /// <summary>
    /// Constrói query DISTINCT para Oracle
    /// </summary>
    private string BuildOracleDistinctQuery(string ctes, string mainQuery, string valueField, string labelField)
    {
        // Oracle: SELECT value, label FROM (SELECT DISTINCT value AS value, label AS label FROM (query principal)) WHERE ROWNUM <= N
        var distinctQuery = $"SELECT value, label FROM (SELECT DISTINCT {valueField} AS value, {labelField} AS label FROM ({mainQuery}) _sub_query_for_distinct) WHERE ROWNUM <= {MaxResults}";

        // Adicionar CTEs na frente se existirem
        if (!string.IsNullOrEmpty(ctes))
        {
            return ctes + " " + distinctQuery;
        }

        return distinctQuery;
    }

    /// <summary>
    /// Constrói query DISTINCT para Firebird
    /// </summary>
    private string BuildFirebirdDistinctQuery(string ctes, string mainQuery, string valueField, string labelField)
    {
        // Firebird: SELECT FIRST N DISTINCT value FROM (query principal); FIRST vem antes de DISTINCT,
        // VALUE é palavra reservada (apelidos entre aspas) e um nome não começa com '_'
        var distinctQuery = $"SELECT FIRST {MaxResults} DISTINCT {valueField} AS \"value\", {labelField} AS \"label\" FROM ({mainQuery}) AS sub_query_for_distinct";

        // Adicionar CTEs na frente se existirem
        if (!string.IsNullOrEmpty(ctes))
        {
            return ctes + " " + distinctQuery;
        }

        return distinctQuery;
    }

    /// <summary>
    /// Busca valores distintos de outras fontes (GoogleSheets, LocalDatabase, GeneralBusinessIntegrator)
    /// </summary>
    private async Task<List<DistinctFilterValue>> GetDistinctValuesFromOtherSourcesAsync(
        GetDistinctFilterValuesRequest request,
        string valueField,
        string labelField)
    {
        // Profile, Cube and ConnectionType were checked by GetDistinctFilterValuesAsync before
        // this path is reached.
        var connectionType = request.Profile!.ConnectionType!.Value;

        // Criar CubeProcessRequest como no CubeProcessingService
        var cubeProcessRequest = new CubeProcessRequest
        {
            Cube = request.Cube!,
            Profile = request.Profile!,
            Options = new ProcessingOptions
            {
                GetMeasurePreviewData = false,
                DoNotSendCubeRawData = false,
                ForceRefresh = false,
                DbPath = request.DbPath,
                GoogleSheetsTokens = request.GoogleSheetsCredential?.Credential
            }
        };

        // Buscar dados usando o DataFetcher apropriado
        var fetcher = _fetcherFactory.GetFetcher(connectionType);
        if (fetcher == null)
        {
            throw new NotSupportedException($"Tipo de conexão não suportado: {connectionType}");
        }

        var fetchResult = await fetcher.FetchAsync(cubeProcessRequest);

        if (!fetchResult.Success)
        {
            throw new Exception(fetchResult.Error ?? "Erro ao buscar dados");
        }

        // Processar regras de negócio se houver
        var processedRows = FieldNormalizer.ConvertRowsToDictionaries(fetchResult.Fields, fetchResult.Rows);

        if (request.Cube?.GeneralBusinessIntegratorCubeFields != null)
        {
            // Business rules run only when at least one integrator field is selected; otherwise
            // the fetched rows are used as they are.
            var hasSelectedFields = request.Cube.GeneralBusinessIntegratorCubeFields.Any(f => f.IsSelected);
            if (hasSelectedFields)
            {
                var processed = _fieldProcessor.ProcessRows(processedRows, request.Cube.GeneralBusinessIntegratorCubeFields);
                processedRows = processed.Rows;
            }
        }

        // Normalizar nomes de campos (converter ">" em "." se necessário)
        // Campos com ponto (ex: ITENS_JSON.CODIGO_ARM) são mantidos como estão
        var valueFieldNormalized = valueField.Contains(">") 
            ? valueField.Replace(">", ".").Replace(" ", "") 
            : valueField;
        // "ITENS_JSON>CODIGO_ARM" becomes "ITENS_JSON.CODIGO_ARM", the path form
        // NestedPathNavigator reads.
        var labelFieldNormalized = labelField.Contains(">") 
            ? labelField.Replace(">", ".").Replace(" ", "") 
            : labelField;

        // Se o campo não tem ".", normalizar
        if (!valueFieldNormalized.Contains("."))
        {
            // Only dotless names are normalized. A dotted path is kept as given so each segment
            // matches the nested keys.
            valueFieldNormalized = FieldNormalizer.NormalizeFieldName(valueFieldNormalized);
        }
        if (!labelFieldNormalized.Contains("."))
        {
            labelFieldNormalized = FieldNormalizer.NormalizeFieldName(labelFieldNormalized);
        }

        // Extrair valores distintos usando acesso hierárquico
        var distinctValuesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var distinctValues = new List<DistinctFilterValue>();

        foreach (var row in processedRows)
        {
            // Buscar valores usando acesso hierárquico (suporta campos aninhados)
            var valueList = NestedPathNavigator.GetValues(row, valueFieldNormalized);
            var labelList = NestedPathNavigator.GetValues(row, labelFieldNormalized);

            // Fallback: tentar acesso direto se não encontrar (ou se último valor for null)
            if (valueList.Count == 0 && row.TryGetValue(valueFieldNormalized, out var directValue) && directValue == null)
            {
                valueList = new List<object?> { null };
            }
            if (labelList.Count == 0 && row.TryGetValue(labelFieldNormalized, out var directLabel) && directLabel == null)
            {
                labelList = new List<object?> { null };
            }

            // Processar cada valor (suporta arrays de objetos aninhados)
            if (valueList.Count > 0 && labelList.Count > 0)
            {
                // Criar pares value/label para cada índice
                for (int i = 0; i < valueList.Count; i++)
                {
                    var value = valueList[i];
                    // Labels pair with values by position. When there are fewer labels, the first
                    // label is reused: values [1, 2, 3] with labels ["a"] give "a", "a", "a".
                    var label = i < labelList.Count ? labelList[i] : (labelList.Count > 0 ? labelList[0] : value);
                    var labelStr = label?.ToString() ?? string.Empty;
                    
                    // Chave única: usar o valor como string (ou NULL marker se null)
                    var valueKey = value == null ? "\x01NULL" : (value.ToString() ?? string.Empty);
                    // Non-null values whose text is empty or whitespace are dropped. A null value
                    // is kept.
                    if (value != null && string.IsNullOrWhiteSpace(valueKey))
                    {
                        continue;
                    }

                    if (!distinctValuesSet.Contains(valueKey))
                    {
                        distinctValuesSet.Add(valueKey);
                        distinctValues.Add(new DistinctFilterValue
                        {
                            Value = value,
                            Label = labelStr
                        });

                        if (distinctValues.Count >= MaxResults)
                        {
                            // This only leaves the inner loop over nested values. The check below
                            // stops the outer loop over rows.
                            break;
                        }
                    }
                }

                if (distinctValues.Count >= MaxResults)
                {
                    break;
                }
            }
        }

        return distinctValues;
    }

    /// <summary>
    /// Converte object para lista (para arrays expandidos)
    /// </summary>
    private List<object?> ToList(object? obj)
    {
        if (obj == null)
        {
            return new List<object?>();
        }
        
        // A string is enumerable as chars, so it is caught here and kept as one item.
        if (obj is string)
        {
            return new List<object?> { obj };
        }
        
        if (obj is System.Collections.IEnumerable enumerable)
        {
            var list = new List<object?>();
            foreach (var item in enumerable)
            {
                list.Add(item);
            }
            return list;
        }
        
        return new List<object?> { obj };
    }

    /// <summary>
    /// Busca valores distintos em queries complexas executando com limit e processando em memória
    /// Reutiliza query com CTEs mas sem ORDER BY original (até 200 registros)
    /// </summary>
    private async Task<List<DistinctFilterValue>> GetDistinctValuesFromComplexQueryAsync(
        string baseQuery,
        string valueField,
        string labelField,
        DbConnectionSettings dbSettings)
    {
        var dbType = dbSettings.DatabaseType;

        // Processar query: separar CTEs da query principal e remover ORDER BY (até 200 registros)
        var (ctes, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);
        // ORDER BY is stripped before the limit is added, so the Apply*Limit methods order by the
        // first column instead. SQL Server also rejects ORDER BY in a derived table without TOP.
        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);
        var limitedMainQuery = ApplyLimitToQuery(mainQuery, dbType);
        
        // Reconstruir query com CTEs (se existirem)
        var limitedQuery = string.IsNullOrEmpty(ctes) 
            ? limitedMainQuery 
            : ctes + " " + limitedMainQuery;

        _logger.LogDebug("Executando query limitada (sem ORDER BY) para processamento em memória: {Query}", limitedQuery);

        // Executar query limitada
        var result = await _databaseService.ExecuteQueryAsync(
            dbSettings,
            limitedQuery,
            null,
            200);

        if (!result.Success)
        {
            throw new Exception(result.Error ?? "Erro ao executar query original");
        }

        // Encontrar índices dos campos (buscar por alias também)
        var valueIndex = result.Fields.FindIndex(f => 
            string.Equals(f, valueField, StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS {valueField}", StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS [{valueField}]", StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS \"{valueField}\"", StringComparison.OrdinalIgnoreCase));
        
        var labelIndex = result.Fields.FindIndex(f => 
            string.Equals(f, labelField, StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS {labelField}", StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS [{labelField}]", StringComparison.OrdinalIgnoreCase) ||
            f.Contains($"AS \"{labelField}\"", StringComparison.OrdinalIgnoreCase));

        // Se não encontrou pelo alias, tentar pelo nome original (sem AS)
        if (valueIndex < 0)
        {
            valueIndex = result.Fields.FindIndex(f => 
                string.Equals(f, valueField, StringComparison.OrdinalIgnoreCase));
        }
        if (labelIndex < 0)
        {
            labelIndex = result.Fields.FindIndex(f => 
                string.Equals(f, labelField, StringComparison.OrdinalIgnoreCase));
        }

        if (valueIndex < 0 || labelIndex < 0)
        {
            throw new Exception($"Campos '{valueField}' ou '{labelField}' não encontrados no resultado da query");
        }

        // Processar e eliminar duplicatas em memória
        var distinctValuesSet = new HashSet<string>();
        var distinctValues = new List<DistinctFilterValue>();

        foreach (var row in result.Rows)
        {
            if (row.Count > Math.Max(valueIndex, labelIndex))
            {
                var value = row[valueIndex];
                var label = row[labelIndex]?.ToString() ?? string.Empty;
                var valueKey = value?.ToString() ?? string.Empty;

                if (!distinctValuesSet.Contains(valueKey))
                {
                    distinctValuesSet.Add(valueKey);
                    distinctValues.Add(new DistinctFilterValue
                    {
                        Value = value,
                        Label = label
                    });

                    // Limitar a 100 valores distintos
                    if (distinctValues.Count >= MaxResults)
                    {
                        break;
                    }
                }
            }
        }

        return distinctValues;
    }

    /// <summary>
    /// Remove ORDER BY da query original
    /// </summary>
    private string RemoveOrderByFromQuery(string query)
    {
        // Usar função utilitária
        return DatabaseQueryHelpers.StripOrderBy(query);
    }

    /// <summary>
    /// Aplica limit na query baseado no tipo de banco
    /// </summary>
    private string ApplyLimitToQuery(string query, DatabaseType? dbType)
    {
        // Trailing semicolons are removed so clauses can be appended after the query.
        query = query.Trim().TrimEnd(';');

        return dbType switch
        {
            DatabaseType.SQLServer => ApplySqlServerLimit(query),
            DatabaseType.PostgreSQL or DatabaseType.MySQL => ApplyStandardLimit(query),
            DatabaseType.OracleDB => ApplyOracleLimit(query),
            DatabaseType.Firebird => ApplyFirebirdLimit(query),
            DatabaseType.SAPHANA => ApplySapHanaLimit(query),
            _ => ApplyStandardLimit(query)
        };
    }

    private string ApplySqlServerLimit(string query)
    {
        // SQL Server: adicionar TOP N logo após SELECT
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bTOP\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return query; // Já tem limit
        }

        // Adicionar TOP após o primeiro SELECT do nível 0 (depois de DISTINCT)
        var topQuery = DatabaseQueryHelpers.AddTopAfterFirstSelect(query, 200);

        // Se já tem ORDER BY, mantê-lo
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bORDER\s+BY\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return topQuery;
        }

        // Se não tem ORDER BY, adicionar ORDER BY 1
        return topQuery + " ORDER BY 1";
    }

    private string ApplyStandardLimit(string query)
    {
        // PostgreSQL/MySQL: adicionar LIMIT no final
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bLIMIT\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return query; // Já tem limit
        }

        // Se não tem ORDER BY, pode adicionar um simples ORDER BY 1
        if (!System.Text.RegularExpressions.Regex.IsMatch(query, @"\bORDER\s+BY\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            // ORDER BY must come before LIMIT, so it is appended first.
            query += " ORDER BY 1";
        }

        return $"{query} LIMIT 200";
    }

    private string ApplyOracleLimit(string query)
    {
        // Oracle: usar ROWNUM
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bROWNUM\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return query; // Já tem limit
        }

        // Wrapped because ROWNUM must be filtered in an outer query to apply after the inner
        // query's rows are formed.
        return $"SELECT * FROM ({query}) WHERE ROWNUM <= 200";
    }

    private string ApplyFirebirdLimit(string query)
    {
        // Firebird: usar FIRST
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bFIRST\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return query; // Já tem limit
        }

        // Só no primeiro SELECT do nível 0, não nas subqueries
        return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, 200, skip: 0);
    }

    private string ApplySapHanaLimit(string query)
    {
        // SAP HANA: adicionar LIMIT no final
        if (System.Text.RegularExpressions.Regex.IsMatch(query, @"\bLIMIT\s+\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return query; // Já tem limit
        }

        // Unlike ApplyStandardLimit, no ORDER BY 1 is added, so which 200 rows come back is not
        // fixed.
        return $"{query} LIMIT 200";
    }

    /// <summary>
    /// Sanitiza nome de campo removendo caracteres não permitidos
    /// </summary>
    private string SanitizeFieldName(string fieldName)
    {
        // Remover espaços e caracteres especiais, manter apenas letras, números, underscore e os
        // separadores de caminhos aninhados ('.' e '>')
        return new string(fieldName.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '>').ToArray());
    }

    /// <summary>
    /// Gera chave de cache para valores distintos baseada nos parâmetros da requisição
    /// </summary>
    private string GenerateDistinctValuesCacheKey(GetDistinctFilterValuesRequest request, string valueField, string labelField)
    {
        // Gerar chave cobrindo: Database/NomeBanco/Tipo_BancoDeDados/Host/Porta/Query/valuesField/labelField
        // Incluir ProfileId e CubeId também para evitar colisões entre diferentes perfis/cubos
        return CacheKeyGenerator.GenerateKey(new
        {
            Prefix = "distinct-filter-values",
            Source = "Database",
            DatabaseType = request.Profile?.DbConnectionSettings?.DatabaseType?.ToString(),
            DatabaseName = request.Profile?.DbConnectionSettings?.GetDatabaseName(),
            Host = request.Profile?.DbConnectionSettings?.Host,
            Port = request.Profile?.DbConnectionSettings?.Port,
            Query = request.Cube?.Query,
            ValueField = valueField,
            LabelField = labelField,
            ProfileId = request.Profile?.Id,
            CubeId = request.Cube?.Id
        });
    }

    /// <summary>
    /// Converte resultado do cache (DataFetchResult) para lista de DistinctFilterValue
    /// </summary>
    private List<DistinctFilterValue> ConvertDataFetchResultToDistinctValues(DataFetching.DataFetchResult cachedResult)
    {
        var distinctValues = new List<DistinctFilterValue>();

        // Encontrar índices dos campos "value" e "label"
        var valueIndex = cachedResult.Fields.IndexOf("value");
        var labelIndex = cachedResult.Fields.IndexOf("label");

        // A cache entry without these columns yields an empty list. The source is not queried
        // again.
        if (valueIndex < 0 || labelIndex < 0)
        {
            _logger.LogWarning("Campos 'value' ou 'label' não encontrados no cache, retornando lista vazia");
            return distinctValues;
        }

        // Converter cada linha para DistinctFilterValue
        foreach (var row in cachedResult.Rows)
        {
            if (row.Count > Math.Max(valueIndex, labelIndex))
            {
                distinctValues.Add(new DistinctFilterValue
                {
                    Value = row[valueIndex],
                    Label = row[labelIndex]?.ToString() ?? string.Empty
                });
            }
        }

        return distinctValues;
    }

    /// <summary>
    /// Converte lista de DistinctFilterValue para DataFetchResult (para cache)
    /// </summary>
    private DataFetching.DataFetchResult ConvertDistinctValuesToDataFetchResult(List<DistinctFilterValue> distinctValues)
    {
        var rows = new List<List<object?>>();

        foreach (var distinctValue in distinctValues)
        {
            // Cada linha tem dois valores: "value" e "label"
            rows.Add(new List<object?> { distinctValue.Value, distinctValue.Label });
        }

        return new DataFetching.DataFetchResult
        {
            Success = true,
            Fields = new List<string> { "value", "label" },
            Rows = rows
        };
    }

    /// <summary>
    /// Cria resposta de erro
    /// </summary>
    private GetDistinctFilterValuesResponse CreateErrorResponse(string error, DateTime startTime)
    {
        // Elapsed time runs up to the failure, including any work done before it.
        return new GetDistinctFilterValuesResponse
        {
            Success = false,
            Error = error,
            ExecutionTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
        };
    }
}
