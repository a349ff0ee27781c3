using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine para conexões ODBC diretas (SAP HANA, Informix, etc.)
/// Nota: OdbcConnection usa threading que pode não funcionar bem com async/await
/// Por isso, executamos em Task.Run para evitar bloqueios
/// </summary>
public class OdbcDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "odbc";
    public override string DisplayName => "ODBC";

    public OdbcDatabaseEngine(ILogger<OdbcDatabaseEngine> logger) : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        var parts = new List<string>();

        // Sem connection string, usa o nome da conexão como DSN
        if (string.IsNullOrEmpty(settings.ConnectionString))
        {
            parts.Add($"DSN={settings.Name}");
        }
        else
        {
            // A connection string já vem processada do ConnectionManager 
            // com placeholders {{DSN}}, {{NOME}}, {{HOST}}, {{PORT}}, etc. substituídos
            parts.Add(settings.ConnectionString);
        }

        // Adiciona UID e PWD se informados (entre chaves quando o valor tem ';', '{' ou '}')
        if (!string.IsNullOrEmpty(settings.Username))
        {
            parts.Add(new OdbcConnectionStringBuilder { ["UID"] = settings.Username }.ConnectionString);
        }
        if (!string.IsNullOrEmpty(settings.Password))
        {
            parts.Add(new OdbcConnectionStringBuilder { ["PWD"] = settings.Password }.ConnectionString);
        }

        return string.Join(";", parts);
    }

    public override string ApplyLimit(string query, int limit)
    {
        // Verifica se a query já tem LIMIT ou TOP no nível 0 (não dentro de parênteses/subqueries)
        bool hasLimitClause = DatabaseQueryHelpers.HasLimitAtDepthZero(query);
        bool hasTopClause = DatabaseQueryHelpers.HasTopAtDepthZero(query);

        // Any LIMIT or TOP at depth zero means the caller already capped the rows, so the query is
        // returned unchanged; a LIMIT inside a subquery does not count.
        if (hasLimitClause || hasTopClause)
        {
            return query;
        }

        // Adiciona LIMIT
        string trimmedQuery = query.TrimEnd().TrimEnd(';');
        // Trailing whitespace and semicolons are removed; a comment after the last clause stays,
        // and the LIMIT is appended after it.
        return $"{trimmedQuery} LIMIT {limit}";
    }

   
    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // Calcula o offset baseado no número da página
        int offset = (pageNumber - 1) * pageSize;

        // Remove ; final e espaços desnecessários
        query = query.Trim().TrimEnd(';');

        // Se já tiver OFFSET, não faz nada
        bool hasOffsetClause = DatabaseQueryHelpers.HasOffsetAtDepthZero(query);
        // An OFFSET at the outer level returns the query as written, so the requested page and
        // size are ignored in that case.
        if (hasOffsetClause)
        {
            return query;
        }

        // Remove LIMIT existente para aplicar paginação correta
        query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);

        // Se não tem ORDER BY, adiciona um padrão (necessário para paginação servidor)
        bool hasOrderByClause = DatabaseQueryHelpers.HasOrderByAtDepthZero(query);
        if (!hasOrderByClause)
        {
            // Without an ORDER BY, row order between pages is not fixed; ORDER BY 1 sorts by the
            // first column so consecutive pages do not overlap.
            query += " ORDER BY 1";
        }

        // Aplica paginação
        return $"{query} LIMIT {pageSize} OFFSET {offset}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null)
    {
        // The query is kept as received, before replacements, so error details can show both the
        // text the caller sent and the text that ran.
        string originalQuery = query;
        try
        {
            string finalQuery = ApplyQueryReplacements(query, queryReplacements);
            finalQuery = finalQuery.TrimEnd().TrimEnd(';');

            string connectionString = BuildConnectionString(settings);
            // The first HANA check reads only the connection string. A plain DSN gets its second
            // check from the driver name once the connection is open.
            bool isHanaOdbc = IsHanaOdbcConnectionString(connectionString);

            // Adiciona defaults para HANA ODBC que melhoram a compatibilidade do protocolo
            if (isHanaOdbc)
            {
                // The defaults go only into the string used by this attempt. The retry path
                // rebuilds the string from settings and chooses its own parameters.
                connectionString = ApplyHanaOdbcDefaults(connectionString);
                Logger.LogDebug("SAP HANA ODBC detectado. Connection string ajustada com parâmetros de compatibilidade.");
            }

            // Executa em thread separada para evitar problemas com async/await no OdbcConnection
            return await Task.Run(() =>
            {
                // Open, ExecuteReader and the read all run synchronously inside Task.Run, so a
                // blocking driver call ties up a pool thread instead of the request thread.
                using var connection = new OdbcConnection(connectionString);
                connection.Open();

                string driverName = connection.Driver ?? "";

                // Detecta se é SAP HANA pelo nome do driver
                if (!isHanaOdbc)
                {
                    isHanaOdbc = IsHanaOdbcDriver(driverName);
                }

                // SAP HANA não suporta TOP diretamente, converte para LIMIT
                if (isHanaOdbc)
                {
                    // Here TOP N becomes LIMIT N only when it directly follows SELECT, DISTINCT or
                    // ALL. ConvertTopToHanaLimit shows the exact forms.
                    finalQuery = ConvertTopToHanaLimit(finalQuery);
                    Logger.LogDebug("SAP HANA ODBC detectado (driver: {Driver}). Query ajustada: {Query}", driverName, finalQuery);
                }

                using var cmd = connection.CreateCommand();
                cmd.CommandText = finalQuery;
                // Zero removes the command timeout, so a long report query waits for as long as
                // the server takes.
                cmd.CommandTimeout = 0;

                using var reader = cmd.ExecuteReader();
                return ReadDataReaderAsync(reader).GetAwaiter().GetResult();
            });
        }
        catch (OdbcException odbcEx) when (IsHanaProtocolError(odbcEx))
        {
            // Erro 1033 = erro ao interpretar o protocolo do driver HANA
            // Tenta novamente com fallbacks específicos para HANA
            Logger.LogWarning(odbcEx, "Erro de protocolo HANA ODBC (1033), tentando reconectar com parâmetros alternativos");
            // The retry gets the query as received, not finalQuery, and reapplies the replacements
            // and the TOP conversion for each strategy.
            return await RetryWithHanaFixesAsync(settings, query, queryReplacements, originalQuery);
        }
        catch (OdbcException odbcEx)
        {
            Logger.LogError(odbcEx, "Erro ao executar query ODBC");
            var errorDetails = ExtractErrorDetails(odbcEx, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query ODBC: {odbcEx.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query ODBC");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = $"Erro ao executar query ODBC: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    private static bool IsHanaOdbcDriver(string driverName)
    {
        string upper = driverName.ToUpperInvariant();
        // Matching is a case-insensitive substring test, so any driver name that contains one of
        // these markers counts as HANA.
        return upper.Contains("HDBODBC") || upper.Contains("SAP HANA") || upper.Contains("HANAODBC");
    }

    private static bool IsHanaOdbcConnectionString(string connectionString)
    {
        string upper = connectionString.ToUpperInvariant();
        return upper.Contains("HDBODBC") || upper.Contains("HANAODBC") || upper.Contains("SAP HANA");
    }

    /// <summary>
    /// Detecta o erro 1033 do driver SAP HANA ODBC ("error while parsing protocol")
    /// </summary>
    private static bool IsHanaProtocolError(OdbcException ex)
    {
        string msg = ex.Message ?? "";
        // Both the code 1033 and the phrase must appear, so any other ODBC error, even one with
        // 1033 in it, falls through to the general handler.
        return msg.Contains("1033") && msg.Contains("parsing protocol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Garante que a connection string contém parâmetros que melhoram a compatibilidade
    /// de protocolo do driver SAP HANA ODBC (HDBODBC).
    /// Também adiciona defaults de encryption, utf-8 e timeouts se ausentes.
    /// </summary>
    private static string ApplyHanaOdbcDefaults(string connectionString)
    {
        string upper = connectionString.ToUpperInvariant();
        // upper is read from the string before the trailing semicolon is removed, and each key is
        // added only when absent, so values already set by the user are kept.
        var parts = new List<string> { connectionString.TrimEnd(';') };

        // Adiciona Encrypt=TRUE se não estiver presente
        if (!upper.Contains("ENCRYPT="))
        {
            parts.Add("ENCRYPT=TRUE");
        }

        // Garante CHAR_AS_UTF8=1 para compatibilidade de encoding
        if (!upper.Contains("CHAR_AS_UTF8="))
        {
            parts.Add("CHAR_AS_UTF8=1");
        }

        // Garante timeouts explícitos
        if (!upper.Contains("CONNECTTIMEOUT="))
        {
            parts.Add("CONNECTTIMEOUT=0");
        }
        if (!upper.Contains("COMMUNICATIONTIMEOUTMS="))
        {
            parts.Add("COMMUNICATIONTIMEOUTMS=0");
        }

        return string.Join(";", parts);
    }

    /// <summary>
    /// Retry estratégico: tenta múltiplas configurações de connection string
    /// para resolver o erro 1033 (parsing protocol) do driver HANA ODBC.
    /// </summary>
    private async Task<DatabaseReadResult> RetryWithHanaFixesAsync(
        DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements, string originalQuery)
    {
        // The base string is rebuilt from settings, so neither strategy inherits the ENCRYPT=TRUE
        // default added on the first attempt.
        string baseConnStr = BuildConnectionString(settings).TrimEnd(';');

        // Estratégias de retry com diferentes combinações de ENCRYPT
        var strategies = new List<(string Label, string ConnStr)>();

        // Estratégia 1: Forçar ENCRYPT=FALSE com os parâmetros de compatibilidade do HANA
        string noEncrypt = baseConnStr.ToUpperInvariant().Contains("ENCRYPT=") 
            ? Regex.Replace(baseConnStr, @"ENCRYPT\s*=\s*\w+", "ENCRYPT=FALSE", RegexOptions.IgnoreCase)
            : baseConnStr + ";ENCRYPT=FALSE";
        // These keys are appended without checking for them, so a string that already has one of
        // them ends up with it twice.
        string hanaDefaults = noEncrypt.TrimEnd(';') + ";CHAR_AS_UTF8=1;CONNECTTIMEOUT=0;COMMUNICATIONTIMEOUTMS=0";
        // Strategies run in list order: first ENCRYPT=FALSE plus compatibility keys, then the
        // string exactly as built from settings.
        strategies.Add(("ENCRYPT=FALSE", hanaDefaults));

        // Estratégia 2: Conexão original sem modificações
        strategies.Add(("original sem extras", baseConnStr));

        foreach (var (label, connStr) in strategies)
        {
            try
            {
                Logger.LogDebug("Tentando reconexão HANA ODBC com estratégia: {Strategy}", label);

                string finalQuery = ApplyQueryReplacements(query, queryReplacements);
                finalQuery = finalQuery.TrimEnd().TrimEnd(';');
                finalQuery = ConvertTopToHanaLimit(finalQuery);

                var retryResult = await Task.Run(() =>
                {
                    using var conn = new OdbcConnection(connStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = finalQuery;
                    cmd.CommandTimeout = 0;
                    using var reader = cmd.ExecuteReader();
                    return ReadDataReaderAsync(reader).GetAwaiter().GetResult();
                });

                Logger.LogInformation("Reconexão HANA ODBC bem-sucedida com estratégia: {Strategy}", label);
                return retryResult;
            }
            catch (OdbcException retryEx)
            {
                // Log detalhado para cada tentativa
                Logger.LogDebug(retryEx, "Estratégia '{Strategy}' também falhou", label);
            }
        }

        // Todas as estratégias falharam
        string failureMsg = "Falha ao conectar ao SAP HANA via ODBC. O driver HDBODBC retornou erro 1033 (error while parsing protocol). " +
            "Verifique: (1) se o DSN está configurado com ENCRYPT=TRUE ou ENCRYPT=FALSE de acordo com o servidor; " +
            "(2) se a versão do driver HDBODBC é compatível com o servidor SAP HANA; " +
            "(3) tente adicionar 'ENCRYPT=TRUE;sslValidateCertificate=false' ou 'ENCRYPT=FALSE' à connection string.";
        return new DatabaseReadResult
        {
            Success = false,
            Error = failureMsg,
            ErrorDetails = new DatabaseErrorDetails
            {
                Message = failureMsg,
                ErrorType = "HanaOdbcProtocolError",
                Suggestion = "Adicione ENCRYPT=TRUE;sslValidateCertificate=false ou ENCRYPT=FALSE à sua connection string ODBC, ou atualize o driver SAP HANA ODBC (HDBODBC)."
            }
        };
    }

    /// <summary>
    /// Converte TOP N para LIMIT N para compatibilidade com SAP HANA.
    /// Queries como SELECT TOP 100 ... viram SELECT ... LIMIT 100
    /// </summary>
    private static string ConvertTopToHanaLimit(string query)
    {
        // Regex para encontrar TOP N logo após SELECT (com possível DISTINCT/ALL entre eles)
        var match = Regex.Match(query, @"^\s*(SELECT)\s+((?:DISTINCT|ALL)\s+)?TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        // Only a TOP right after the leading SELECT matches. A TOP in a later clause, a subquery
        // or after a WITH stays in the query.
        if (!match.Success)
        {
            return query;
        }

        string distinctPart = match.Groups[2].Value;  // DISTINCT/ALL (pode ser vazio)
        string topValue = match.Groups[3].Value;      // número
        // The match ends after the whitespace that follows N, so rest begins at the first column
        // expression. For SELECT DISTINCT TOP 5 a FROM t the result is SELECT DISTINCT a FROM t
        // LIMIT 5.
        string rest = query.Substring(match.Length);   // resto da query

        string converted = $"SELECT {distinctPart}{rest} LIMIT {topValue}";
        // Trimming happens after LIMIT is added, so a query ending in ; becomes ...; LIMIT n and
        // the semicolon is not removed by this line.
        return converted.TrimEnd(';');
    }

    protected override (string typeName, string jsType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            string typeName = reader.GetDataTypeName(columnIndex);
            // ODBC é genérico, vamos inferir baseado no nome
            if (!string.IsNullOrWhiteSpace(typeName) && typeName != "unknown")
            {
                // Infere o JS type baseado no nome do tipo
                var upper = typeName.ToUpperInvariant();
                // The checks run in order and use substrings, so a name is decided by the first
                // group that matches. INTERVAL contains INT and maps to number, and a
                // DATETIME-like name containing INT would too.
                if (upper.Contains("INT") || upper.Contains("NUMBER") || upper.Contains("DECIMAL") || 
                    upper.Contains("NUMERIC") || upper.Contains("FLOAT") || upper.Contains("DOUBLE") ||
                    upper.Contains("REAL") || upper.Contains("MONEY"))
                {
                    return (typeName, "number");
                }
                // CHAR also matches VARCHAR, NCHAR and similar names.
                if (upper.Contains("CHAR") || upper.Contains("VARCHAR") || upper.Contains("TEXT") || 
                    upper.Contains("CLOB") || upper.Contains("STRING"))
                {
                    return (typeName, "string");
                }
                if (upper.Contains("DATE") || upper.Contains("TIME") || upper.Contains("TIMESTAMP"))
                {
                    return (typeName, "Date");
                }
                if (upper.Contains("BINARY") || upper.Contains("BLOB") || upper.Contains("IMAGE"))
                {
                    return (typeName, "Buffer");
                }
                // BIT is checked after BINARY, so VARBINARY maps to Buffer, not boolean.
                if (upper.Contains("BOOLEAN") || upper.Contains("BIT"))
                {
                    return (typeName, "boolean");
                }
                // Padrão para ODBC genérico
                return (typeName, "string");
            }
            return ("unknown", "string");
        }
        catch
        {
            // A driver that fails to report the type does not fail the query; the column is
            // treated as text.
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Constrói uma query de contagem removendo LIMIT/OFFSET da query original.
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        try
        {
            string baseQuery = originalQuery.Trim().TrimEnd(';');

            // Remove LIMIT e OFFSET
            baseQuery = DatabaseQueryHelpers.StripLimitAtDepthZero(baseQuery);
            baseQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(baseQuery);

            // Remove TOP (SQL Server) e FIRST/SKIP
            baseQuery = DatabaseQueryHelpers.StripTopAtDepthZero(baseQuery);
            baseQuery = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(baseQuery);

            // Remove ORDER BY se existir
            baseQuery = DatabaseQueryHelpers.StripOrderBy(baseQuery);

            // The alias is needed because many databases reject a derived table that has no name.
            return $"SELECT COUNT(*) as total_count FROM ({baseQuery}) AS count_query_wrapper";
        }
        catch
        {
            // If a helper throws, the query is wrapped as it arrived, semicolon and limits
            // included.
            return $"SELECT COUNT(*) as total_count FROM ({originalQuery}) AS count_query_wrapper";
        }
    }
}
