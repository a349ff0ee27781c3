using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MeasureApi.Models;
using MeasureApi.Services.Database.Helpers;
using MeasureApi.Services.Database.Mappings;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// SQL Server database engine implementation.
/// </summary>
public class SqlServerDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "sqlserver";
    public override string DisplayName => "SQL Server";
    
    public SqlServerDatabaseEngine(ILogger<SqlServerDatabaseEngine> logger) : base(logger) { }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.ConnectionString))
            return settings.ConnectionString;

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{settings.Host},{settings.Port ?? 1433}",
            InitialCatalog = settings.GetDatabaseName() ?? "",
            UserID = settings.Username,
            Password = settings.Password,
            Encrypt = settings.Encrypt == true,  // Default false se não especificado
            TrustServerCertificate = false  // Valida o certificado do servidor
        };

        return builder.ConnectionString;
    }

    public override string ApplyLimit(string query, int limit)
    {
        // Unlike HANA, this also trims leading and trailing whitespace before checking.
        query = query.Trim().TrimEnd(';');
        
        // Verifica se já tem TOP no nível 0
        if (DatabaseQueryHelpers.HasTopAtDepthZero(query))
            return query;

        // Se já tem ORDER BY no nível 0
        if (DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            // Adiciona TOP após SELECT usando função utilitária
            return DatabaseQueryHelpers.AddTopAfterFirstSelect(query, limit);
        }

        // Se não tem ORDER BY, adiciona TOP e ORDER BY 1
        return DatabaseQueryHelpers.AddTopAfterFirstSelect(query, limit) + " ORDER BY 1";
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // Pages are 1-based: page 3 with size 50 gives OFFSET 100. A pageNumber of 0 or less gives
        // a negative offset.
        var offset = (pageNumber - 1) * pageSize;
        query = query.Trim().TrimEnd(';');

        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
            return query;

        // TOP cannot be combined with OFFSET/FETCH in the same SELECT, so it is removed first.
        query = DatabaseQueryHelpers.StripTopAtDepthZero(query);

        // OFFSET/FETCH requires an ORDER BY, so ORDER BY 1 is added when the query has none.
        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
            query += " ORDER BY 1";

        return $"{query} OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings, 
        string query, 
        Dictionary<string, string>? queryReplacements = null)
    {
        string originalQuery = query;
        string finalQuery = query;
        
        try
        {
            // Aplicar substituições se existirem
            finalQuery = ApplyQueryReplacements(query, queryReplacements);
            
            var connectionString = BuildConnectionString(settings);

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            
            // Configurar isolamento de transação
            cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";
            await cmd.ExecuteNonQueryAsync();
            
            cmd.CommandText = finalQuery;
            cmd.CommandTimeout = 0; // Sem timeout

            using var reader = await cmd.ExecuteReaderAsync();
            return await ReadDataReaderAsync(reader);
        }
        catch (SqlException sqlEx)
        {
            Logger.LogError(sqlEx, "Erro ao executar query SQL Server");
            // Extrair detalhes do erro para ajudar o usuário (com query original e modificada para mapeamento de linha)
            var errorDetails = ExtractErrorDetails(sqlEx, originalQuery, finalQuery);
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query SQL Server: {sqlEx.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query SQL Server");
            // Extrair detalhes do erro para ajudar o usuário
            var errorDetails = ExtractErrorDetails(ex, originalQuery, finalQuery);
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query SQL Server: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    protected override DatabaseErrorDetails? ExtractErrorDetails(
        Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        if (ex is SqlException sqlEx)
        {
            return DatabaseErrorExtractor.ExtractSqlServerError(sqlEx, originalQuery, modifiedQuery);
        }
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }
    

    protected override (string? typeName, string jsType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var typeName = reader.GetDataTypeName(columnIndex);
            var jsType = SqlServerTypeMapping.MapToJsType(typeName);
            return (typeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Any CTE must stay in front. A WITH clause cannot sit inside the FROM subquery, so the count
    /// is appended after it.
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        var trimmed = originalQuery.Trim().TrimEnd(';');
        
        // Detecta se a query contém CTE (WITH) e separa CTE da main query
        var (ctePart, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(trimmed);
        
        // Remove OFFSET e ORDER BY da query
        mainQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(mainQuery);
        // TOP is kept, so a query with TOP counts at most that many rows, unlike the HANA count.
        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);
        // Não remove TOP para preservar comportamento original
        
        // Reconstrói query com CTE antes da parte COUNT
        if (!string.IsNullOrEmpty(ctePart))
        {
            return $"{ctePart} SELECT COUNT(*) as total_count FROM ({mainQuery}) AS count_query_wrapper";
        }
        
        return $"SELECT COUNT(*) as total_count FROM ({mainQuery}) AS count_query_wrapper";
    }
}
