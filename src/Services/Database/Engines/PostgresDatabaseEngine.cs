/*
 * Runs read queries against PostgreSQL through Npgsql and rewrites SQL for row limits and row
 * counts. The connection string is taken from the settings as-is or built from their separate
 * fields. ExecuteQueryAsync applies the placeholder replacements, opens a connection, marks the
 * session read-only and then runs the query on the same command. Rows are read by the base class's
 * ReadDataReaderAsync. Any exception is logged and returned as a DatabaseReadResult with Success
 * false instead of being rethrown.
 */
using System.Data;
using System.Data.Common;
using MeasureApi.Models;
using Npgsql;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

public class PostgresDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "postgresql";
    public override string DisplayName => "PostgreSQL";

    public PostgresDatabaseEngine(ILogger<PostgresDatabaseEngine> logger) : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // Se já tem connectionString completa, retorna
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            // When a full connection string is supplied, the Host, Port, Username and Password
            // fields in the settings are ignored.
            return settings.ConnectionString;
        }

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host,
            Port = settings.Port ?? 5432,
            Database = settings.GetDatabaseName(),
            Username = settings.Username,
            Password = settings.Password
        };

        return builder.ConnectionString;
    }

    public override string ApplyLimit(string query, int limit)
    {
        // Verifica se já existe no nível 0
         bool hasLimit = DatabaseQueryHelpers.HasLimitAtDepthZero(query) || DatabaseQueryHelpers.HasFetchFirstAtDepthZero(query);
        
        // A LIMIT or a FETCH FIRST already present keeps the query as it is, since LIMIT cannot
        // follow FETCH.
        if (hasLimit)
        {
            return query;
        }

        // Trailing whitespace is trimmed before the semicolons, so "SELECT * FROM t; " with a
        // limit of 100 becomes "SELECT * FROM t LIMIT 100".
        string trimmedQuery = query.TrimEnd().TrimEnd(';');
        return $"{trimmedQuery} LIMIT {limit}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null)
    {
        string originalQuery = query;
        string finalQuery = query;
        try
        {
            // Deixa o SQL inteiro intocado aqui (sem Trim); apenas aplica as substituições.
            finalQuery = ApplyQueryReplacements(query, queryReplacements);

            string connectionString = BuildConnectionString(settings);

            using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            // This must run before the user query and on the same connection, because the
            // read-only setting lasts only for this session. Any write in the query then fails
            // instead of changing data.
            cmd.CommandText = "SET SESSION CHARACTERISTICS AS TRANSACTION READ ONLY;";
            await cmd.ExecuteNonQueryAsync();

            cmd.CommandText = finalQuery;
            // Zero removes the command timeout, so a long query runs until the server or the
            // caller stops it.
            cmd.CommandTimeout = 0;

            using var reader = await cmd.ExecuteReaderAsync();
            // The reader, command and connection are disposed only after ReadDataReaderAsync has
            // finished reading every row.
            return await ReadDataReaderAsync(reader);
        }
        catch (PostgresException pgEx)
        {
            Logger.LogError(pgEx, "Erro ao executar query PostgreSQL");
            // If ApplyQueryReplacements itself throws, finalQuery still holds the original text,
            // so both query arguments are then the same.
            var errorDetails = ExtractErrorDetails(pgEx, originalQuery, finalQuery);
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query PostgreSQL: {pgEx.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query PostgreSQL");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, finalQuery);
            return new DatabaseReadResult 
            { 
                Success = false, 
                Error = errorDetails?.Message ?? $"Erro ao executar query PostgreSQL: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    protected override DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        // PostgresException is a subtype of NpgsqlException, so this check has to come first.
        // Swapping the two checks would send server errors through the NpgsqlException call.
        if (ex is PostgresException pgEx)
        {
            return DatabaseErrorExtractor.ExtractPostgresError(pgEx, originalQuery, modifiedQuery);
        }
        if (ex is NpgsqlException npgsqlEx)
        {
            return DatabaseErrorExtractor.ExtractPostgresError(npgsqlEx, originalQuery, modifiedQuery);
        }
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    protected override (string typeName, string jsType) GetColumnTypeInfo(System.Data.IDataReader reader, int columnIndex)
    {
        try
        {
            string typeName = reader.GetDataTypeName(columnIndex);
            // The JS type comes from the internal PostgreSQL type name, not from the display name
            // in typeName. If the reader is not an NpgsqlDataReader, the cast throws and the catch
            // below returns the fallback.
            string jsType = MeasureApi.Services.Database.Mappings.PostgresTypeMapping.MapToJsType(((NpgsqlDataReader)reader).GetPostgresType(columnIndex).InternalName);
            return (typeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Constrói uma query de contagem removendo LIMIT/OFFSET da query original.
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        string baseQuery = originalQuery.Trim().TrimEnd(';');

        // Remove LIMIT e OFFSET
        baseQuery = DatabaseQueryHelpers.StripLimitAtDepthZero(baseQuery);
        // Paging and ordering clauses are removed at the outer level, so the wrapped count covers
        // every matching row rather than a single page.
        baseQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(baseQuery);

        // Remove ORDER BY se existir (não necessário para COUNT)
        baseQuery = DatabaseQueryHelpers.StripOrderBy(baseQuery);

        // Cria uma subquery para contar (PostgreSQL requer alias)
        return $"SELECT COUNT(*) as total_count FROM ({baseQuery}) AS count_query_wrapper";
    }
}
