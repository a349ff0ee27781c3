/*
 * Runs SQL against several database engines by resolving an engine object from
 * DatabaseEngineFactory with the connection's DatabaseType and handing execution, limiting,
 * pagination and count-query building to it. Each public method reports bad input and caught
 * exceptions as a response with Success false and an error message rather than throwing. The
 * paginated path first looks for a cached total row count, otherwise runs a COUNT query and caches
 * its result, then runs the paginated query. If that query fails, it reruns the query without
 * pagination to tell a pagination failure apart from an error in the user's own SQL. The metadata
 * methods run queries built by DatabaseQueryHelpers and read the returned rows by cell position
 * into schema, table, column and foreign-key models.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;

namespace MeasureApi.Services.Database;

/// <summary>
/// Serviço para execução de queries SQL em diferentes tipos de banco de dados.
/// Suporta SQL Server, PostgreSQL, MySQL, Oracle, Firebird, SAP HANA e ODBC genérico.
/// </summary>
public class DatabaseService : IDatabaseService
{
    /// <summary>
    /// Used only as the argument to DatabaseEngineFactory.Get, which receives it on every engine
    /// lookup.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DatabaseService> _logger;
    /// <summary>
    /// Optional; when it is null no count is cached, and every paginated call runs its COUNT query.
    /// </summary>
    private readonly ICacheService? _cacheService;
    /// <summary>
    /// Passed as the TTL argument both when reading and when writing a cached count.
    /// </summary>
    private const int COUNT_CACHE_TTL_MS = 300000; // 5 minutos

    public DatabaseService(
        IServiceProvider serviceProvider,
        ILogger<DatabaseService> logger,
        ICacheService? cacheService)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cacheService = cacheService;
    }

    /// <summary>
    /// Executa uma query SQL em um banco de dados
    /// </summary>
    public async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        int? limitDataCount = null)
    {
        if (settings == null)
        {
            return new DatabaseReadResult
            {
                Success = false,
                Error = "Configurações de banco de dados não fornecidas"
            };
        }

        if (string.IsNullOrEmpty(query))
        {
            return new DatabaseReadResult
            {
                Success = false,
                Error = "Query SQL não fornecida"
            };
        }

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            
            // Aplica limite de registros se fornecido
            string queryToExecute = query;
            // No limit, zero or a negative value runs the query exactly as given; for example,
            // limitDataCount 100 sends the query through engine.ApplyLimit with 100, while 0 skips
            // that step.
            if (limitDataCount.HasValue && limitDataCount.Value > 0)
            {
                queryToExecute = engine.ApplyLimit(query, limitDataCount.Value);
            }

            // Replacements are handed to the engine unchanged; this method neither applies nor
            // checks them.
            return await engine.ExecuteQueryAsync(settings, queryToExecute, queryReplacements);
        }
        catch (NotSupportedException ex)
        {
            // Any NotSupportedException thrown inside the try block is returned with its bare
            // message, while every other exception is logged and returned with the "Erro ao
            // executar query:" prefix below.
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseReadResult
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao executar query no banco de dados");
            return new DatabaseReadResult
            {
                Success = false,
                Error = $"Erro ao executar query: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Testa a conexão com um banco de dados
    /// </summary>
    public async Task<DatabaseTestConnectionResponse> TestConnectionAsync(DbConnectionSettings settings)
    {
        if (settings == null)
        {
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = "Configurações de banco de dados não fornecidas"
            };
        }

        // Valida campos obrigatórios baseado no tipo
        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            // For ODBC only ConnectionString is required, and the error text calls it the DSN;
            // Host, Port and Username are not checked for this type.
            if (string.IsNullOrEmpty(settings.ConnectionString))
            {
                return new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = "DSN (connectionString) é obrigatório para ODBC"
                };
            }
        }
        else
        {
            // Every other type needs a non-empty Host, a Port value and a non-empty Username
            // before any connection is tried; no password is checked here.
            if (string.IsNullOrEmpty(settings.Host) || !settings.Port.HasValue || string.IsNullOrEmpty(settings.Username))
            {
                return new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = "Host, Port e Username são obrigatórios"
                };
            }
        }

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            
            // Executa uma query simples para testar a conexão
            var testQuery = GetTestQuery(settings.DatabaseType);
            // Any successful execution of the test statement counts as a working connection; the
            // returned rows are not inspected.
            var result = await engine.ExecuteQueryAsync(settings, testQuery);

            if (result.Success)
            {
                return new DatabaseTestConnectionResponse
                {
                    Success = true,
                    Message = "Conexão estabelecida com sucesso"
                };
            }
            else
            {
                // An engine failure that carries no Error text still yields a non-empty message
                // through the fallback.
                return new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = result.Error ?? "Falha ao testar conexão"
                };
            }
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao testar conexão com banco de dados");
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = $"Erro ao conectar: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Executa uma query SQL em um banco de dados com paginação
    /// </summary>
    public async Task<DatabaseExecutePaginatedQueryResponse> ExecutePaginatedQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        int pageNumber = 1,
        int pageSize = 10)
    {
        // Started before the input checks, so even the early rejections report an elapsed time,
        // which will be close to zero.
        var stopwatch = Stopwatch.StartNew();

        if (settings == null)
        {
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = "Configurações de banco de dados não fornecidas",
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }

        if (string.IsNullOrEmpty(query))
        {
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = "Query SQL não fornecida",
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            
            // Tenta obter totalRowCount do cache ou executa query COUNT
            int totalRowCount = -1;
            // totalRowCount starts at -1, meaning "not known"; it keeps that value up to the
            // response if neither the cache nor the COUNT query yields a number. The key stays
            // null when no cache service is injected, which also keeps the cache write below from
            // running.
            string? countCacheKey = null;
            
            if (_cacheService != null)
            {
                // Gera chave de cache para COUNT baseada em conexão + query
                countCacheKey = GenerateCountCacheKey(settings, query, queryReplacements);
                
                // Tenta obter do cache
                var cachedCount = await _cacheService.GetIntAsync(countCacheKey, COUNT_CACHE_TTL_MS);
                // A cached 0 is a valid count for an empty result and skips the COUNT query; this
                // method only ever stores counts of zero or more.
                if (cachedCount.HasValue)
                {
                    totalRowCount = cachedCount.Value;
                    _logger.LogDebug("TotalRowCount obtido do cache: {Count}", totalRowCount);
                }
            }

            // Se não tem no cache, executa query COUNT
            if (totalRowCount == -1)
            {
                try
                {
                    // The count statement is derived from the unpaginated query, and the same
                    // replacements are passed, so the count and the page see the same parameter
                    // values.
                    var countQuery = engine.BuildCountQuery(query);
                    var countResult = await engine.ExecuteQueryAsync(settings, countQuery, queryReplacements);
                    
                    // Only the first cell of the first row is read; an empty result leaves the
                    // count at -1.
                    if (countResult.Success && countResult.Rows.Count > 0 && countResult.Rows[0].Count > 0)
                    {
                        var countValue = countResult.Rows[0][0];
                        // A null cell also leaves the count at -1. Convert.ToInt32 accepts long,
                        // decimal and similar values, so a long 1234 becomes 1234, but a value
                        // above int.MaxValue throws OverflowException, which the catch below turns
                        // into a warning.
                        if (countValue != null)
                        {
                            // Converte para int (pode vir como long, int, etc)
                            totalRowCount = Convert.ToInt32(countValue);
                            
                            // Armazena no cache (TTL: 5 minutos)
                            if (_cacheService != null && countCacheKey != null && totalRowCount >= 0)
                            {
                                // Stored under the same key used for the lookup, so a later call
                                // with the same settings, trimmed query and replacements within
                                // the TTL gets this value, e.g. 1234, without running COUNT again.
                                await _cacheService.SetIntAsync(countCacheKey, totalRowCount, COUNT_CACHE_TTL_MS);
                                _logger.LogDebug("TotalRowCount salvo no cache: {Count}", totalRowCount);
                            }
                        }
                    }
                    else if (!countResult.Success)
                    {
                        // A successful count with no rows or a null first cell logs nothing here
                        // and leaves the count at -1.
                        _logger.LogWarning("Erro ao executar query COUNT, continuando sem totalRowCount: {Error}", countResult.Error);
                    }
                }
                catch (Exception countEx)
                {
                    // A failing count never fails the request: the page is still fetched, and
                    // TotalRowCount goes out as -1.
                    _logger.LogWarning(countEx, "Erro ao executar query COUNT, continuando sem totalRowCount");
                    // Continua mesmo se COUNT falhar
                }
            }

            // Aplica paginação na query original
            var paginatedQuery = engine.ApplyPagination(query, pageNumber, pageSize);
            
            // Executa a query paginada
            var result = await engine.ExecuteQueryAsync(settings, paginatedQuery, queryReplacements);

            // When the paged query fails, the same query is rerun without pagination but with the
            // same replacements, fetching its full result, to decide whether pagination or the
            // user's SQL caused the error.
            if (!result.Success)
            {
                // Se a query paginada falhou, verifica se é um erro de paginação ou erro da query original
                // Primeiro, testa a query original sem paginação para ver se o erro persiste
                _logger.LogDebug("Query paginada falhou, testando query original para diagnóstico");
                
                // If this diagnostic run itself throws, the catch below only logs it, and the
                // paginated run's error is returned unchanged.
                try
                {
                    // Tenta executar a query original sem paginação
                    var originalResult = await engine.ExecuteQueryAsync(settings, query, queryReplacements);
                    
                    // The unpaginated query works, so the failure came from the pagination the
                    // engine added; the error is rewritten to say so and records both the original
                    // and the modified query.
                    if (originalResult.Success)
                    {
                        // Se a query original funciona, o erro é da paginação
                        _logger.LogWarning("Query original executa com sucesso, mas paginação gerou erro. Erro: {Error}", result.Error);
                        
                        // Marca como erro de paginação
                        if (result.ErrorDetails != null)
                        {
                            // The engine's details object is edited in place, so its line, column
                            // and code fields survive while the message and suggestion are
                            // replaced.
                            result.ErrorDetails.IsPaginationError = true;
                            result.ErrorDetails.OriginalQuery = query;
                            result.ErrorDetails.ModifiedQuery = paginatedQuery;
                            // Uses the driver's OriginalMessage when the engine filled it, and the
                            // plain Error text otherwise.
                            result.ErrorDetails.Message = $"Erro ao aplicar paginação na query. A query original executa com sucesso, mas a paginação gerou erro: {result.ErrorDetails.OriginalMessage ?? result.Error}";
                            result.ErrorDetails.Suggestion = $"A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
                        }
                        else
                        {
                            // Built when the engine supplied no details; OriginalMessage keeps the
                            // engine's plain Error text.
                            result.ErrorDetails = new DatabaseErrorDetails
                            {
                                Message = $"Erro ao aplicar paginação na query. A query original executa com sucesso, mas a paginação gerou erro.",
                                OriginalMessage = result.Error,
                                IsPaginationError = true,
                                OriginalQuery = query,
                                ModifiedQuery = paginatedQuery,
                                ErrorType = "PaginationError",
                                Suggestion = "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query."
                            };
                        }
                        
                        // Error is overwritten with the rewritten message because the response
                        // built below carries only this string.
                        result.Error = result.ErrorDetails.Message;
                    }
                    else
                    {
                        // Se a query original também falha, o erro é da query do usuário, não da paginação
                        _logger.LogDebug("Query original também falha, erro é da query do usuário");
                        
                        // Mantém o erro original, mas garante que não seja marcado como erro de paginação
                        result = originalResult;
                        // The result of the unpaginated run replaces the paginated one, so the
                        // reported error is the one from the user's SQL as written, without the
                        // pagination the engine added.
                        if (result.ErrorDetails != null)
                        {
                            result.ErrorDetails.IsPaginationError = false;
                            result.ErrorDetails.OriginalQuery = query;
                        }
                        else
                        {
                            // Filled in only when the engine supplied no details; in that case the
                            // type is set to SyntaxError and the message falls back to a generic
                            // text when Error is null.
                            result.ErrorDetails = new DatabaseErrorDetails
                            {
                                Message = result.Error ?? "Erro na query",
                                OriginalMessage = result.Error,
                                IsPaginationError = false,
                                OriginalQuery = query,
                                ErrorType = "SyntaxError"
                            };
                        }
                    }
                }
                catch (Exception testEx)
                {
                    // Se o teste da query original também falhou com exceção, mantém o erro original
                    _logger.LogWarning(testEx, "Erro ao testar query original para diagnóstico, usando erro da query paginada");
                }
                
                // The elapsed time covers the count, the paginated run and the diagnostic run.
                stopwatch.Stop();
                // Only the message text in Error reaches the caller, so the diagnosis above is
                // visible solely through that string.
                return new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = result.Error,
                    ExecutionTimeMs = stopwatch.ElapsedMilliseconds
                };
            }

            stopwatch.Stop();

            // TotalRowCount is -1 when no count was obtained; CurrentPage and PageSize echo the
            // arguments as passed, without clamping.
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                ColumnDefinitions = result.ColumnDefinitions,
                TotalRowCount = totalRowCount,
                CurrentPage = pageNumber,
                PageSize = pageSize,
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            stopwatch.Stop();
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = ex.Message,
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao executar query paginada no banco de dados");
            stopwatch.Stop();
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = $"Erro ao executar query: {ex.Message}",
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Obtém a query de teste apropriada para cada tipo de banco
    /// </summary>
    private string GetTestQuery(DatabaseType? databaseType)
    {
        // Oracle, Firebird and SAP HANA need a FROM clause, so each selects from a one-row system
        // table of that engine; every other value, including null, gets the plain SELECT 1.
        return databaseType switch
        {
            DatabaseType.SQLServer => "SELECT 1",
            DatabaseType.PostgreSQL => "SELECT 1",
            DatabaseType.MySQL => "SELECT 1",
            DatabaseType.OracleDB => "SELECT 1 FROM DUAL",
            DatabaseType.Firebird => "SELECT 1 FROM RDB$DATABASE",
            DatabaseType.SAPHANA => "SELECT 1 FROM DUMMY",
            DatabaseType.Odbc => "SELECT 1",
            _ => "SELECT 1"
        };
    }

    /// <summary>
    /// Busca a estrutura completa do banco de dados (schemas, tabelas e views)
    /// </summary>
    public async Task<DatabaseGetStructureResponse> GetDatabaseStructureAsync(DbConnectionSettings settings)
    {
        if (settings == null)
        {
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = "Configurações de banco de dados não fornecidas"
            };
        }

        // ODBC não suporta busca de estrutura genérica
        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            // ODBC is turned away before any structure query is looked up or any connection is
            // opened.
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = "Busca de estrutura não suportada para ODBC genérico. Use métodos nativos do ODBC."
            };
        }

        try
        {
            // Usa a query de GetVisualizationTree
            var structureQuery = DatabaseQueryHelpers.GetVisualizationTreeQuery(settings.DatabaseType);
                
            // An empty query from the helper means the type has no structure query; this is
            // reported as a failure, not as an empty structure.
            if (string.IsNullOrEmpty(structureQuery))
            {
                return new DatabaseGetStructureResponse
                {
                    Success = false,
                    Error = "Query de estrutura não disponível para este tipo de banco"
                };
            }

            // Executa via engine
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            var result = await engine.ExecuteQueryAsync(settings, structureQuery);

            if (!result.Success)
            {
                return new DatabaseGetStructureResponse
                {
                    Success = false,
                    Error = result.Error
                };
            }

            // Converte resultado em estrutura hierárquica com TableEntryInfo
            var schemasDict = new Dictionary<string, List<TableEntryInfo>>();
            
            // Rows with fewer than two cells are skipped, and a missing or null third cell makes
            // the object a TABLE.
            foreach (var row in result.Rows)
            {
                // Formato: Schema(0), TableName(1), ObjectType(2)
                if (row.Count >= 2)
                {
                    var schema = row[0]?.ToString() ?? "";
                    var objectName = row[1]?.ToString();
                    var objectType = row.Count > 2 
                        ? (row[2]?.ToString() ?? "TABLE") 
                        : "TABLE";
                    
                    // Rows with an empty or null schema or name are dropped, so a schema appears
                    // in the output only when at least one of its rows has a name.
                    if (!string.IsNullOrEmpty(schema) && !string.IsNullOrEmpty(objectName))
                    {
                        if (!schemasDict.ContainsKey(schema))
                        {
                            schemasDict[schema] = new List<TableEntryInfo>();
                        }
                        
                        // Evita duplicatas
                        if (!schemasDict[schema].Any(t => t.Name == objectName))
                        {
                            // Within a schema the first row for a name wins: a later row with the
                            // same name, even with another type such as VIEW, is ignored. The name
                            // comparison is case-sensitive, so ORDERS and Orders are both kept,
                            // while the type is upper-cased, so "view" becomes VIEW.
                            schemasDict[schema].Add(new TableEntryInfo
                            {
                                Name = objectName,
                                ObjectType = objectType.ToUpperInvariant() // "TABLE" ou "VIEW"
                            });
                        }
                    }
                }
            }

            // Ordena schemas e objetos alfabeticamente
            var schemas = schemasDict
                .Select(kvp => new DatabaseSchemaInfo
                {
                    SchemaName = kvp.Key,
                    Tables = kvp.Value.OrderBy(t => t.Name).ToList()
                })
                .OrderBy(s => s.SchemaName)
                .ToList();

            // Schemas and the objects in each are sorted with the default string comparer; with no
            // qualifying rows the call still returns Success true and an empty list.
            return new DatabaseGetStructureResponse
            {
                Success = true,
                Schemas = schemas
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar estrutura do banco de dados");
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = $"Erro ao buscar estrutura: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Normaliza um valor de Visibility para determinar se é uma chave primária.
    /// Aceita: "YES", "Yes", "TRUE", "true", "1", "Y", "T" (case-insensitive).
    /// Retorna false para: "NO", "No", "FALSE", "false", "0", "N", "F" ou null.
    /// </summary>
    internal static bool IsVisibilityPrimaryKey(object? visibilityValue)
    {
        if (visibilityValue == null)
            return false;

        // Trimming and upper-casing let " yes " and "y" match; non-string values go through
        // ToString first, so an int 1 gives "1" and a bool true gives "TRUE", both true, while a
        // value such as 2 or "NO" gives false.
        var visibilityStr = visibilityValue.ToString()?.Trim().ToUpperInvariant();
        
        return visibilityStr == "YES" || 
               visibilityStr == "TRUE" || 
               visibilityStr == "1" || 
               visibilityStr == "Y" || 
               visibilityStr == "T";
    }

    /// <summary>
    /// Busca informações detalhadas sobre colunas de uma tabela específica
    /// </summary>
    public async Task<DatabaseGetTableColumnsResponse> GetTableColumnsAsync(
        DbConnectionSettings settings, 
        string schemaName, 
        string tableName)
    {
        if (settings == null)
        {
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = "Configurações de banco de dados não fornecidas"
            };
        }

        // Rejected before any query runs; a name made only of spaces passes this check.
        if (string.IsNullOrEmpty(schemaName) || string.IsNullOrEmpty(tableName))
        {
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = "SchemaName e TableName são obrigatórios"
            };
        }

        // ODBC não suporta busca de colunas genérica
        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = "Busca de colunas não suportada para ODBC genérico. Use métodos nativos do ODBC."
            };
        }

        try
        {
            // The same database name is given to both the column query and the foreign-key query
            // builders.
            var databaseName = settings.GetDatabaseName();

            // Busca informações detalhadas das colunas usando query genérica
            var fieldsQuery = DatabaseQueryHelpers.GetFieldsQuery(
                settings.DatabaseType, 
                schemaName, 
                tableName,
                databaseName);

            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            var columnsResult = await engine.ExecuteQueryAsync(settings, fieldsQuery);

            if (!columnsResult.Success)
            {
                return new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = columnsResult.Error
                };
            }

            var columns = new List<TableColumnInfo>();

            foreach (var row in columnsResult.Rows)
            {
                // Cell 2 holds the name and cell 3 the data type; cells 0 and 1 are not read here,
                // and rows with fewer than four cells are dropped.
                if (row.Count >= 4)
                {
                    // The nullable flag below accepts only YES or TRUE in any letter case, without
                    // trimming, so values such as Y or 1 read as not nullable.
                    var name = row[2]?.ToString() ?? "";
                    var dataType = row[3]?.ToString() ?? "";
                    // Posição 4 é "Nullable" (YES/NO) - usada para determinar se coluna pode ser NULL
                    var isNullable = row.Count > 4 && 
                        (row[4]?.ToString()?.ToUpperInvariant() == "YES" || 
                         row[4]?.ToString()?.ToUpperInvariant() == "TRUE");
                    // Posição 5 é "OrdinalPosition" - posição na tabela
                    var ordinalPosition = row.Count > 5 ? Convert.ToInt32(row[5] ?? 0) : columns.Count + 1;
                    // Posição 6 é "Description" - descrição da coluna
                    var description = row.Count > 6 ? row[6]?.ToString() : null;
                    // Posição 7 é "Visibility" - usada para determinar se é chave primária
                    var isPrimaryKey = row.Count > 7 && IsVisibilityPrimaryKey(row[7]);

                    // When a row had no sixth cell, its OrdinalPosition was columns.Count + 1
                    // taken before this Add, so the third accepted row gets 3 and the final sort
                    // keeps arrival order.
                    columns.Add(new TableColumnInfo
                    {
                        Name = name,
                        DataType = dataType,
                        Nullable = isNullable,
                        OrdinalPosition = ordinalPosition,
                        Description = description,
                        IsPrimaryKey = isPrimaryKey
                    });
                }
            }

            // Foreign keys come from a second query; any failure there leaves this list empty, and
            // the call still returns the columns with Success true.
            var foreignKeys = new List<ForeignKeyInfo>();
            
            try
            {
                var foreignKeysQuery = DatabaseQueryHelpers.GetForeignKeysQuery(
                    settings.DatabaseType,
                    schemaName,
                    tableName,
                    databaseName);

                var foreignKeysResult = await engine.ExecuteQueryAsync(settings, foreignKeysQuery);

                // A foreign-key query that returns Success false is ignored without logging; only
                // an exception reaches the warning below.
                if (foreignKeysResult.Success)
                {
                    foreach (var row in foreignKeysResult.Rows)
                    {
                        // Cells 0 to 2 describe the referencing column and cells 3 to 5 the
                        // referenced one; rows shorter than six cells are skipped, and null cells
                        // become empty strings.
                        if (row.Count >= 6)
                        {
                            foreignKeys.Add(new ForeignKeyInfo
                            {
                                FkSchema = row[0]?.ToString() ?? "",
                                FkTable = row[1]?.ToString() ?? "",
                                FkColumn = row[2]?.ToString() ?? "",
                                PkSchema = row[3]?.ToString() ?? "",
                                PkTable = row[4]?.ToString() ?? "",
                                PkColumn = row[5]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            catch (Exception fkEx)
            {
                // Se houver erro ao buscar FKs, loga mas não falha a operação
                _logger.LogWarning(fkEx, "Não foi possível carregar foreign keys para {Schema}.{Table}", schemaName, tableName);
            }

            // OrderBy is a stable sort, so columns with equal positions keep their row order.
            return new DatabaseGetTableColumnsResponse
            {
                Success = true,
                Columns = columns.OrderBy(c => c.OrdinalPosition).ToList(),
                ForeignKeys = foreignKeys
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar colunas da tabela");
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = $"Erro ao buscar colunas: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Gera chave de cache para query COUNT baseada em conexão + query
    /// </summary>
    private string GenerateCountCacheKey(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements)
    {
        // Inclui todos os parâmetros relevantes para o COUNT
        var keyParams = new
        {
            Prefix = "db_count",
            DatabaseType = settings.DatabaseType?.ToString(),
            Host = settings.Host,
            Port = settings.Port,
            Database = settings.GetDatabaseName(),
            Query = query.Trim(),
            QueryReplacements = queryReplacements != null 
                ? queryReplacements.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value) 
                : null
        };

        // The anonymous type fixes the property order, null properties are left out, and
        // replacements are rebuilt in key order. Two calls whose replacements hold the same pairs
        // added in a different order therefore give the same JSON, and a query that differs only
        // in leading or trailing whitespace gives the same key.
        var jsonString = JsonSerializer.Serialize(keyParams, new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });

        // The JSON is an intermediate form; the key actually used for the cache is whatever
        // CacheKeyGenerator.GenerateKey derives from it.
        return CacheKeyGenerator.GenerateKey(jsonString);
    }
}
