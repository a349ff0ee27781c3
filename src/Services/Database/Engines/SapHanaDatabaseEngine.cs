using System.Data;
using Microsoft.Extensions.Logging;
using MeasureApi.Models;
using MeasureApi.Services.Database.Helpers;
using MeasureApi.Services.Database.Mappings;
using Sap.Data.Hana;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// SAP HANA database engine implementation.
/// </summary>
public class SapHanaDatabaseEngine : BaseDatabaseEngine
{
    /// <summary>
    /// Engine key checked by callers; changing it breaks lookup of this engine for configs stored
    /// with "saphana".
    /// </summary>
    public override string DatabaseType => "saphana";
    public override string DisplayName => "SAP HANA";
    
    /// <summary>
    /// Controla se o SAP HANA Client já foi configurado (evita múltiplas tentativas)
    /// </summary>
    private static bool _hanaClientReady = false;
    
    /// <summary>
    /// Armazena o erro de configuração do SAP HANA Client (se houver)
    /// </summary>
    private static string? _hanaClientError = null;
    
    /// <summary>
    /// Lock para evitar múltiplas tentativas de configuração simultâneas
    /// </summary>
    private static readonly object _hanaClientLock = new object();
    
    public SapHanaDatabaseEngine(ILogger<SapHanaDatabaseEngine> logger) : base(logger) { }
    
    /// <summary>
    /// Runs the client probe once per process under a static lock. Outcomes are sticky: a success
    /// is cached, and a failure stays cached until restart, so installing the client later needs a
    /// restart.
    /// </summary>
    private bool EnsureHanaClientConfigured()
    {
        lock (_hanaClientLock)
        {
            // Se já está configurado com sucesso, retorna true
            if (_hanaClientReady)
            {
                return true;
            }
            
            // Se já tentou e falhou, retorna false sem tentar novamente
            if (_hanaClientError != null)
            {
                // A failed probe is never retried; _hanaClientError stays non-null for the rest of
                // the process.
                return false;
            }
            
            // Configura uma única vez na primeira chamada
            var hdbDotnetCore = Environment.GetEnvironmentVariable("HDBDOTNETCORE");
            var hdbClient = Environment.GetEnvironmentVariable("HDB_CLIENT");
            
            // Either variable being set counts as configured; the path is not checked for
            // existence here, so a wrong value only shows up later as a driver initialization
            // error.
            if (!string.IsNullOrEmpty(hdbDotnetCore) || !string.IsNullOrEmpty(hdbClient))
            {
                // When both are set, HDBDOTNETCORE wins in the log message because ?? takes the
                // first non-null value.
                Logger.LogInformation("SAP HANA client configurado via variável de ambiente: {Path}", 
                    hdbDotnetCore ?? hdbClient);
                _hanaClientReady = true;
                return true;
            }
            
            // Caminhos comuns para verificar
            var commonPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SAP", "hdbclient"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SAP", "hdbclient"),
                @"C:\Program Files\SAP\hdbclient",
                @"C:\Program Files (x86)\SAP\hdbclient",
                "/usr/sap/hdbclient",
                "/opt/sap/hdbclient"
            };
            
            // The first existing directory wins, and the list is searched in order. The Program
            // Files entries come first and the fixed Linux paths last.
            foreach (var path in commonPaths)
            {
                if (Directory.Exists(path))
                {
                    // Sets the variable for this process only, so driver loading later in this
                    // process sees the detected path.
                    Environment.SetEnvironmentVariable("HDBDOTNETCORE", path);
                    Logger.LogInformation("SAP HANA client detectado automaticamente em: {Path}", path);
                    _hanaClientReady = true;
                    return true;
                }
            }
            
            // Se não encontrou, marca como erro (nunca mais tenta)
            _hanaClientError = "SAP HANA Client não encontrado. Instale o SAP HANA Client e defina a variável de ambiente HDBDOTNETCORE apontando para o diretório de instalação (ex: C:\\Program Files\\SAP\\hdbclient).";
            Logger.LogError("SAP HANA Client não encontrado. Caminhos verificados: {Paths}", 
                string.Join(", ", commonPaths));
            
            // Callers read _hanaClientError right after a false return to build their error
            // result.
            return false;
        }
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // A full connection string overrides every individual field, including the Encrypt and
        // certificate validation settings below.
        if (!string.IsNullOrEmpty(settings.ConnectionString))
            return settings.ConnectionString;

        var builder = new HanaConnectionStringBuilder
        {
            Server = $"{settings.Host}:{settings.Port ?? 30015}",
            UserID = settings.Username,
            Password = settings.Password,
            Database = settings.GetDatabaseName(),
            Encrypt = true,  // Sempre true para SAP HANA
            SSLValidateCertificate = true  // Valida o certificado do servidor
        };

        return builder.ConnectionString;
    }

    public override string ApplyLimit(string query, int limit)
    {
        // A query that already has LIMIT or TOP at the outer level is returned unchanged, so the
        // caller's own limit is not enforced.
        if (DatabaseQueryHelpers.HasLimitAtDepthZero(query) || DatabaseQueryHelpers.HasTopAtDepthZero(query))
            return query;

        // Trailing whitespace, then trailing semicolons, are trimmed. Whitespace before a semicolon
        // stays, which is harmless here. Example: "SELECT a FROM t;" with limit 10 gives "SELECT a
        // FROM t LIMIT 10".
        return $"{query.TrimEnd().TrimEnd(';')} LIMIT {limit}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings, 
        string query, 
        Dictionary<string, string>? queryReplacements = null)
    {
        // Verifica se o SAP HANA Client está configurado (bloqueia se não estiver)
        if (!EnsureHanaClientConfigured())
        {
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = _hanaClientError,
                ErrorDetails = new DatabaseErrorDetails 
                { 
                    Message = _hanaClientError, 
                    ErrorType = "HanaClientNotFound"
                }
            };
        }

        // The query before replacements is kept so error details can show what the user wrote.
        string originalQuery = query;
        string finalQuery = query;
        
        try
        {
            // Aplicar substituições ANTES de remover ponto e vírgula
            finalQuery = ApplyQueryReplacements(query, queryReplacements);
            
            // Remover ponto e vírgula final
            finalQuery = finalQuery.TrimEnd().TrimEnd(';');
            
            var connectionString = BuildConnectionString(settings);

            using var connection = new HanaConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = finalQuery;
            // A timeout of 0 means no timeout, so a long query holds the connection until it
            // finishes.
            cmd.CommandTimeout = 0;

            using var reader = cmd.ExecuteReader();
            return await ReadHanaDataReaderAsync(reader);
        }
        catch (TypeInitializationException ex)
        {
            // Erro de inicialização do driver (provavelmente DLLs nativas não encontradas)
            Logger.LogError(ex, "Falha na inicialização do driver SAP HANA (DLLs nativas não encontradas)");
            var errorMessage = $"Falha ao inicializar o driver SAP HANA. Verifique se o SAP HANA Client está instalado corretamente e se a variável de ambiente HDBDOTNETCORE está configurada apontando para o diretório do cliente.";
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorMessage,
                ErrorDetails = new DatabaseErrorDetails
                {
                    Message = errorMessage,
                    ErrorType = "HanaDriverInitializationError"
                }
            };
        }
        catch (HanaException hanaEx)
        {
            Logger.LogError(hanaEx, "Erro ao executar query SAP HANA");
            // The query as written and the text that ran both reach the error extractor.
            var errorDetails = ExtractErrorDetails(hanaEx, originalQuery, finalQuery);
            
            // Verifica se é erro de driver/nativo
            var errorMessage = hanaEx.Message?.ToLower() ?? "";
            // These substring checks are on lowercased text. Any message containing "connection",
            // including some SQL errors, takes this branch and is classed as a connection error.
            if (errorMessage.Contains("driver") || errorMessage.Contains("hdbodbc") || errorMessage.Contains("connection"))
            {
                // A generic connection message is used only when the extractor returned nothing.
                errorDetails ??= new DatabaseErrorDetails
                {
                    Message = "Erro ao conectar ao SAP HANA. Verifique se o SAP HANA Client está instalado e as configurações de conexão estão corretas.",
                    ErrorType = "ConnectionError"
                };
                return new DatabaseReadResult 
                { 
                    Success = false, 
                    Error = errorDetails.Message,
                    ErrorDetails = errorDetails
                };
            }
            
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query SAP HANA: {hanaEx.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query SAP HANA");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, finalQuery);
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query SAP HANA: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    /// <summary>
    /// Any failure reading the type name falls back to ("unknown", "string") rather than failing
    /// the column.
    /// </summary>
    protected override (string? typeName, string jsType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var typeName = reader.GetDataTypeName(columnIndex);
            var jsType = SapHanaTypeMapping.MapToJsType(typeName);
            return (typeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Lê dados do HanaDataReader com suporte completo a GetSchemaTable() para metadados precisos
    /// </summary>
    private Task<DatabaseReadResult> ReadHanaDataReaderAsync(HanaDataReader reader)
    {
        var fields = new List<string>();
        var rows = new List<List<object?>>();
        var columnDefinitions = new List<ColumnDefinitionDto>();
        
        var fieldCount = reader.FieldCount;
        fields.Capacity = fieldCount;
        columnDefinitions.Capacity = fieldCount;
        
        // Obtém DataTable de schema para metadados completos (entendimento dos tipos originais)
        System.Data.DataTable? schemaTable = null;
        // A missing schema table is tolerated. Columns then get only name and type, with length,
        // nullability and table left null.
        try
        {
            schemaTable = reader.GetSchemaTable();
        }
        catch (Exception ex)
        {
            // Se GetSchemaTable falhar, continua apenas com informações básicas
            Logger.LogDebug(ex, "Não foi possível obter GetSchemaTable do HanaDataReader");
        }
        
        for (int i = 0; i < fieldCount; i++)
        {
            var fieldName = reader.GetName(i);
            fields.Add(fieldName);
            
            try
            {
                // Obtém tipo básico via helper
                var (typeName, jsType) = GetColumnTypeInfo(reader, i);
                
                // Obtém metadados completos do GetSchemaTable se disponível
                int? length = null;
                int? precision = null;
                int? scale = null;
                bool? nullable = null;
                string? tableName = null;
                
                // Schema rows are matched to reader columns by index. The bounds check guards
                // against a schema table with fewer rows than FieldCount.
                if (schemaTable != null && schemaTable.Rows.Count > i)
                {
                    try
                    {
                        var schemaColumn = schemaTable.Rows[i];
                        
                        // Extrai informações de comprimento/tamanho
                        if (schemaColumn["ColumnSize"] != DBNull.Value)
                        {
                            length = Convert.ToInt32(schemaColumn["ColumnSize"]);
                        }
                        
                        // Extrai informações de nullable
                        if (schemaColumn["AllowDBNull"] != DBNull.Value)
                        {
                            nullable = Convert.ToBoolean(schemaColumn["AllowDBNull"]);
                        }
                        
                        // Extrai nome da tabela base
                        if (schemaColumn["BaseTableName"] != DBNull.Value)
                        {
                            tableName = schemaColumn["BaseTableName"]?.ToString();
                        }
                        
                        // Extrai informações de precisão/escala para tipos numéricos
                        var fieldType = reader.GetFieldType(i);
                        // Precision and scale are taken only for decimal, double and float
                        // columns. For other types they stay null even if the schema reports
                        // values.
                        if (fieldType == typeof(decimal) || fieldType == typeof(double) || fieldType == typeof(float))
                        {
                            if (schemaColumn["NumericPrecision"] != DBNull.Value)
                            {
                                precision = Convert.ToInt32(schemaColumn["NumericPrecision"]);
                            }
                            if (schemaColumn["NumericScale"] != DBNull.Value)
                            {
                                scale = Convert.ToInt32(schemaColumn["NumericScale"]);
                            }
                        }
                    }
                    catch (Exception metadataEx)
                    {
                        // A failure here keeps whatever metadata was read before the throw and
                        // still adds the column below.
                        Logger.LogDebug(metadataEx,
                            "Não foi possível extrair metadados completos da coluna {FieldIndex} ({FieldName})",
                            i, fieldName);
                    }
                }
                
                // Cria definição de coluna com todos os metadados disponíveis
                columnDefinitions.Add(new ColumnDefinitionDto
                {
                    Name = fieldName,
                    OriginalDataType = typeName,
                    DataTypeName = jsType,
                    Length = length,
                    Precision = precision,
                    Scale = scale,
                    Nullable = nullable,
                    TableName = tableName
                });
            }
            catch (Exception ex)
            {
                // Se falhar ao obter tipo, usa valores padrão
                Logger.LogWarning(ex, 
                    "Erro ao obter tipo da coluna {FieldIndex} ({FieldName}), usando valores padrão", 
                    i, fieldName);
                columnDefinitions.Add(new ColumnDefinitionDto
                {
                    Name = fieldName,
                    OriginalDataType = "unknown",
                    DataTypeName = "string"
                });
            }
        }
        
        // Lê todas as linhas usando GetValues() para máxima performance
        rows.Capacity = 256; // Tamanho inicial razoável para melhor performance
        // One buffer is reused for every row. Each row copies the values out into a new list, so
        // rows never share the buffer.
        var values = new object[fieldCount];
        
        while (reader.Read())
        {
            try
            {
                reader.GetValues(values);
                var row = new List<object?>(fieldCount);
                for (int i = 0; i < fieldCount; i++)
                {
                    // DBNull becomes null so serializers emit JSON null rather than an object.
                    row.Add(values[i] is DBNull ? null : values[i]);
                }
                rows.Add(row);
            }
            catch
            {
                // Fallback: Se GetValues() falhar, tenta ler campo por campo
                var row = new List<object?>(fieldCount);
                for (int i = 0; i < fieldCount; i++)
                {
                    try
                    {
                        var rawValue = reader.GetValue(i);
                        row.Add(rawValue is DBNull ? null : rawValue);
                    }
                    catch
                    {
                        row.Add(null);
                    }
                }
                rows.Add(row);
            }
        }
        
        Logger.LogDebug(
            "SAP HANA: total de linhas lidas: {RowCount}",
            rows.Count);
        
        // Retorna imediatamente (código síncrono, mas mantém Task para compatibilidade)
        return Task.FromResult(new DatabaseReadResult
        {
            Success = true,
            Fields = fields,
            Rows = rows,
            ColumnDefinitions = columnDefinitions
        });
    }

    public override string BuildCountQuery(string originalQuery)
    {
        // Example: "SELECT a FROM t ORDER BY a LIMIT 5;" becomes "SELECT COUNT(*) as total_count
        // FROM (SELECT a FROM t) AS count_query_wrapper".
        var cleanedQuery = originalQuery.Trim().TrimEnd(';');
        
        // Remove LIMIT, OFFSET e ORDER BY apenas no nível 0
        cleanedQuery = DatabaseQueryHelpers.StripLimitAtDepthZero(cleanedQuery);
        cleanedQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(cleanedQuery);
        // With LIMIT stripped, the count covers all rows, not just one page.
        cleanedQuery = DatabaseQueryHelpers.StripOrderBy(cleanedQuery);

        // Envolve a query em subconsulta com alias para a contagem
        return $"SELECT COUNT(*) as total_count FROM ({cleanedQuery}) AS count_query_wrapper";
    }
}
