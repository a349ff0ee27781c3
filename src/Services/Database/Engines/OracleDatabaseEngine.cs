using System.Data.Common;
using System.Text.RegularExpressions;
using MeasureApi.Models;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

public class OracleDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "oracledb";
    public override string DisplayName => "Oracle";

    public OracleDatabaseEngine(ILogger<OracleDatabaseEngine> logger) : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // Retorna a primeira connection string disponível (para compatibilidade)
        var connectionStrings = BuildConnectionStrings(settings);
        // An empty string means there was neither a connection string nor a full host, port and
        // database name.
        return connectionStrings.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Constrói múltiplas connection strings para tentar em ordem de prioridade
    /// </summary>
    private List<string> BuildConnectionStrings(DbConnectionSettings settings)
    {
        var connectionStrings = new List<string>();

        // 1. Se já temos uma connection string, tenta ela primeiro
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            var cs = settings.ConnectionString.Trim();
            if (cs.Length > 0)
            {
                // Se já tem User Id, usa como está
                if (cs.Contains("User Id=", StringComparison.OrdinalIgnoreCase) ||
                    cs.Contains("User=", StringComparison.OrdinalIgnoreCase))
                {
                    connectionStrings.Add(cs);
                }
                else
                {
                    // Não tem User Id, pode ser só Data Source - adiciona Username e Password
                    // O formato correto é: User Id=username;Password=password;Data Source=host:port/service
                    var csWithCreds = $"User Id={settings.Username};Password={settings.Password};{cs}";
                    connectionStrings.Add(csWithCreds);
                }
            }
        }

        // 2. Se temos host e porta, monta connection strings Easy Connect
        if (!string.IsNullOrEmpty(settings.Host))
        {
            // Easy Connect needs a host, a port and a database name together; with any one
            // missing, only the given connection string is tried.
            if (settings.Port.HasValue && !string.IsNullOrEmpty(settings.GetDatabaseName()))
            {
                var host = settings.Host;
                var port = settings.Port!.Value;
                var serviceOrSid = settings.GetDatabaseName()!;

                // Tenta como Easy Connect com Service Name (formato mais comum e moderno)
                var service = $"User Id={settings.Username};Password={settings.Password};Data Source={host}:{port}/{serviceOrSid}";
                connectionStrings.Add(service);

                // Tenta como SID (formato legado com dois pontos)
                var sid = $"User Id={settings.Username};Password={settings.Password};Data Source={host}:{port}:{serviceOrSid}";
                connectionStrings.Add(sid);
            }
        }

        // Every entry added above is non-empty, so this filter only guards the rule that empty
        // strings are never tried.
        return connectionStrings.Where(cs => !string.IsNullOrEmpty(cs)).ToList();
    }

    /// <summary>
    /// Obtém conexão Oracle tentando múltiplas connection strings até uma funcionar
    /// </summary>
    private async Task<OracleConnection> GetConnectionWithFallback(DbConnectionSettings settings)
    {
        var connectionStrings = BuildConnectionStrings(settings);
        Exception? lastException = null;

        foreach (var connectionString in connectionStrings)
        {
            OracleConnection? connection = null;
            try
            {
                // When OpenAsync throws, this connection object is disposed before the next
                // string is tried.
                connection = new OracleConnection(connectionString);
                await connection.OpenAsync();
                return connection; // Sucesso!
            }
            catch (Exception ex)
            {
                connection?.Dispose();
                lastException = ex;
                var maskedConnectionString = string.IsNullOrEmpty(settings.Password)
                    ? connectionString
                    : connectionString.Replace(settings.Password, "***");
                maskedConnectionString = Regex.Replace(maskedConnectionString, @"(Password|Pwd)\s*=\s*[^;]*", "$1=***", RegexOptions.IgnoreCase);
                Logger.LogDebug(ex, "Falha ao conectar com connection string: {ConnectionString}", 
                    maskedConnectionString);
                // Continua para a próxima connection string
            }
        }

        // Se todas falharam, lança a última exceção
        throw lastException ?? new InvalidOperationException("Nenhuma connection string disponível para tentar conexão");
    }

    public override string ApplyLimit(string query, int limit)
    {
        // Oracle 12c+: SELECT ... FETCH FIRST ... ROWS ONLY
        // Apenas verifica se já existe no nível 0
        bool hasLimit = DatabaseQueryHelpers.HasFetchFirstAtDepthZero(query) || DatabaseQueryHelpers.HasOffsetAtDepthZero(query);

        // FETCH FIRST/NEXT or OFFSET at depth zero counts as an existing limit; a ROWNUM filter
        // does not stop FETCH FIRST from being appended.
        if (hasLimit)
        {
            return query;
        }

        bool hasOrderByDepthZero = DatabaseQueryHelpers.HasOrderByAtDepthZero(query);
        string trimmedQuery = query.TrimEnd().TrimEnd(';');

        // Se não há ORDER BY no nível 0, adiciona ORDER BY 1 antes do FETCH FIRST
        if (hasOrderByDepthZero)
        {
            return $"{trimmedQuery} FETCH FIRST {limit} ROWS ONLY";
        }
        else
        {
            // ORDER BY 1 goes in front of FETCH FIRST because in Oracle the row-limiting clause
            // must come after any ORDER BY.
            return $"{trimmedQuery} ORDER BY 1 FETCH FIRST {limit} ROWS ONLY";
        }
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // pageNumber is 1-based: page 2 with pageSize 25 gives OFFSET 25 ROWS FETCH NEXT 25 ROWS
        // ONLY.
        int offset = (pageNumber - 1) * pageSize;
        query = query.Trim().TrimEnd(';');
        
        // Se já tem paginação nativa (OFFSET), não aplica outra
        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
        {
            return query;
        }

        // Remove o FETCH FIRST caso exista manualmente
        query = DatabaseQueryHelpers.StripFetchFirstAtDepthZero(query);
        
        // Se não tem ORDER BY, adiciona um para paginação funcionar
        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            query += " ORDER BY 1";
        }

        return $"{query} OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null)
    {
        string originalQuery = query;
        string finalQuery = query;
        try
        {
            // Aplica substituições no SQL
            finalQuery = ApplyQueryReplacements(query, queryReplacements);
            finalQuery = finalQuery.TrimEnd().TrimEnd(';');
            
            // Usa fallback automático de connection strings
            using var connection = await GetConnectionWithFallback(settings);
            // An explicit transaction turns autocommit off, so SET TRANSACTION READ ONLY is not
            // committed on its own; disposing it rolls back.
            using var transaction = connection.BeginTransaction();
            
            using var cmd = connection.CreateCommand();
            // The same command runs SET TRANSACTION READ ONLY first, so the query that follows
            // runs inside that read-only transaction.
            cmd.CommandText = "SET TRANSACTION READ ONLY";
            await cmd.ExecuteNonQueryAsync();
            
            cmd.CommandText = finalQuery;
            cmd.CommandTimeout = 0;
            
            // Força fetch completo de LOBs (CLOBs) para evitar erro "Invalid column type"
            if (cmd is OracleCommand oraCmd)
            {
                // A value of -1 fetches each LOB in full along with its row, so CLOB columns
                // arrive as complete values.
                oraCmd.InitialLOBFetchSize = -1;
            }
            
            using var reader = await cmd.ExecuteReaderAsync();
            return await ReadDataReaderAsync(reader);
        }
        catch (OracleException oex)
        {
            Logger.LogError(oex, "Erro ao executar query Oracle");
            var errorDetails = ExtractErrorDetails(oex, originalQuery, finalQuery);
            // The friendly message from HandleConnectionError is used only when the extractor
            // returns null.
            return new DatabaseReadResult { Success = false, Error = errorDetails?.Message ?? HandleConnectionError(oex), ErrorDetails = errorDetails };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query Oracle");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, finalQuery);
            return new DatabaseReadResult { Success = false, Error = errorDetails?.Message ?? HandleConnectionError(ex), ErrorDetails = errorDetails };
        }
    }

    protected override DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        if (ex is OracleException oracleEx)
        {
            return DatabaseErrorExtractor.ExtractOracleError(oracleEx, originalQuery, modifiedQuery);
        }
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    /// <summary>
    /// Handles Oracle-specific connection errors and provides user-friendly messages.
    /// </summary>
    private string HandleConnectionError(Exception exception)
    {
        if (exception is OracleException oex)
        {
            // Known ORA numbers are checked first. Any other number falls through to checks on the
            // message text.
            switch (oex.Number)
            {
                case 1017: // ORA-01017: invalid username/password
                    return "Usuário ou senha inválidos para o banco de dados Oracle.";
                case 12541: // ORA-12541: TNS:no listener
                    return "Nenhum \"listener\" TNS foi encontrado no endereço de host e porta fornecidos.";
                case 12514: // ORA-12514: TNS:listener does not currently know of service
                    return "O serviço (nome do banco) não foi encontrado no listener do Oracle. Verifique o \"Service Name\".";
                case 12505: // ORA-12505: TNS:listener does not currently know of SID
                    return "O listener não reconhece o SID informado. Tente usar \"host:porta:SID\" ou verifique o SID correto.";
                case 12154: // ORA-12154: TNS:could not resolve the connect identifier
                    return "TNS: não foi possível resolver o identificador de conexão especificado. Verifique o `connectString`.";
                case 933:   // ORA-00933: SQL command not properly ended
                    return "Erro de sintaxe SQL. Verifique a query executada.";
                default:
                    break; // Continua para verificar por palavras chave na mensagem
            }
        }

        var exMessage = exception.Message ?? "";
        var exMessageLower = exMessage.ToLowerInvariant();

        // Erros que exigem o modo Thick (Instant Client)
        if (exMessageLower.Contains("njs-138") || exMessageLower.Contains("ora-12547") || exMessageLower.Contains("tns-12547"))
        {
            return "Este servidor Oracle requer modo Thick. Instale o Instant Client 64-bit (11.2+), defina `ORACLE_CLIENT_LIB_DIR` ou adicione o diretório do Instant Client ao PATH e reinicie o aplicativo.";
        }

        // Erros de timeout
        if (exMessageLower.Contains("timeout") || exMessageLower.Contains("timed out"))
        {
            return "A conexão expirou. Verifique a rede e as configurações de firewall.";
        }

        // Erro de porta recusada
        if (exMessageLower.Contains("econnrefused") || exMessageLower.Contains("connection refused"))
        {
            return "A conexão foi recusada pelo servidor. Verifique o host e a porta.";
        }

        // Erro de sintaxe SQL
        if (exMessageLower.Contains("ora-00933"))
        {
            return "Erro de sintaxe SQL. Verifique a query executada.";
        }

        // Mensagem genérica para outros erros
        return $"Não foi possível conectar ao banco de dados. Verifique todos os dados de conexão e a disponibilidade do servidor. Detalhes: {exMessage}";
    }

    protected override (string typeName, string jsType) GetColumnTypeInfo(System.Data.IDataReader reader, int columnIndex)
    {
        try
        {
            string typeName = reader.GetDataTypeName(columnIndex);
            string jsType = MeasureApi.Services.Database.Mappings.OracleTypeMapping.MapToJsType(typeName);
            return (typeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Constrói uma query de contagem removendo OFFSET e ORDER BY da query principal.
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        // The WITH block is split off because a CTE cannot sit inside the FROM (...) wrapper. It
        // goes back in front of COUNT.
        var (cte, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(originalQuery.Trim().TrimEnd(';'));

        // Remove OFFSET e ORDER BY do main query, pois não devem rodar dentro de subquery
        mainQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(mainQuery);
        // Oracle rejects ORDER BY inside this kind of subquery in many forms, and ordering has no
        // effect on the count.
        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

        // Se tem WITH, mantém o CTE antes da contagem
        if (!string.IsNullOrEmpty(cte))
        {
            // Oracle does not accept AS in a table alias, so the wrapper name follows the subquery
            // directly.
            return $"{cte} SELECT COUNT(*) total_count FROM ({mainQuery}) count_query_wrapper";
        }

        return $"SELECT COUNT(*) total_count FROM ({mainQuery}) count_query_wrapper";
    }
}
