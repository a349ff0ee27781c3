/*
 * Turns connection settings into a MySQL connection string, appends LIMIT to SQL text, builds a
 * row count query, runs a query in a read-only session and names each column's type.
 * ExecuteQueryAsync applies the query replacements and rebuilds the connection string with batches
 * turned off. It then opens a connection, sets the session to read only, runs the query on that
 * same connection and hands the reader to ReadDataReaderAsync. Failures are logged and returned as
 * a failed DatabaseReadResult. The ExtractErrorDetails override sends MySqlException to the
 * MySQL-specific extractor and any other exception to the base handling.
 */
using MeasureApi.Models;
using MeasureApi.Services.Database;
using MeasureApi.Services.Database.Mappings;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeasureApi.Services.Database.Engines
{
    /// <summary>
    /// Database engine implementation for MySQL/MariaDB databases
    /// </summary>
    public class MySqlDatabaseEngine : BaseDatabaseEngine
    {
        public override string DatabaseType => "mysql";
        public override string DisplayName => "MySQL";

        public MySqlDatabaseEngine(ILogger<MySqlDatabaseEngine> logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Builds connection string for MySQL
        /// </summary>
        public override string BuildConnectionString(DbConnectionSettings settings)
        {
            // A non-empty ConnectionString wins over every other setting.
            if (!string.IsNullOrEmpty(settings.ConnectionString))
                return settings.ConnectionString;

            // Port defaults to 3306 and is cast to uint, but the other settings are passed through
            // without defaults, even when null.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = settings.Host,
                Port = (uint)(settings.Port ?? 3306),
                Database = settings.GetDatabaseName(),
                UserID = settings.Username,
                Password = settings.Password
            };

            return builder.ConnectionString;
        }

        /// <summary>
        /// Aplica limite no padrão MySQL (LIMIT n)
        /// </summary>
        public override string ApplyLimit(string query, int limit)
        {
            // A query that already has a LIMIT keeps it, and limit is ignored.
            if (DatabaseQueryHelpers.HasLimitAtDepthZero(query))
                return query;

            // Trailing whitespace and the semicolon are removed so LIMIT is appended inside the
            // statement, not after it.
            return $"{query.TrimEnd().TrimEnd(';')} LIMIT {limit}";
        }

        /// <summary>
        /// Executes query on MySQL
        /// </summary>
        public override async Task<DatabaseReadResult> ExecuteQueryAsync(
            DbConnectionSettings settings,
            string query,
            Dictionary<string, string> queryReplacements = null)
        {
            string originalQuery = query;
            string finalQuery = query;

            try
            {
                finalQuery = ApplyQueryReplacements(query, queryReplacements);
                // Batches are turned off, so the query cannot undo the read-only mode below with a
                // statement of its own before a write.
                var connectionString = new MySqlConnectionStringBuilder(BuildConnectionString(settings)) { AllowBatch = false }.ConnectionString;

                using var connection = new MySqlConnection(connectionString);
                await connection.OpenAsync();

                using var cmd = connection.CreateCommand();
                // The read-only command must run before the query and on this same connection,
                // since a SESSION setting applies only to the current session.
                cmd.CommandText = "SET SESSION TRANSACTION READ ONLY;";
                await cmd.ExecuteNonQueryAsync();
                cmd.CommandText = finalQuery;
                // The same command object is reused for the query; a CommandTimeout of 0 means no
                // time limit.
                cmd.CommandTimeout = 0;

                using var reader = await cmd.ExecuteReaderAsync();
                return await ReadDataReaderAsync(reader);
            }
            catch (MySqlException myEx)
            {
                // MySqlException is caught first, but both handlers build the same result, and the
                // override below picks the extractor by exception type anyway.
                Logger.LogError(myEx, "Erro ao executar query MySQL");

                var details = ExtractErrorDetails(myEx, originalQuery, finalQuery);
                return new DatabaseReadResult
                {
                    Success = false,
                    Error = details?.Message ?? $"Erro ao executar query MySQL: {myEx.Message}",
                    ErrorDetails = details
                };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao executar query MySQL");

                var details = ExtractErrorDetails(ex, originalQuery, finalQuery);
                return new DatabaseReadResult
                {
                    Success = false,
                    Error = details?.Message ?? $"Erro ao executar query MySQL: {ex.Message}",
                    ErrorDetails = details
                };
            }
        }

        /// <summary>
        /// Extracts MySQL-specific error details
        /// </summary>
        protected override DatabaseErrorDetails ExtractErrorDetails(
            Exception ex,
            string originalQuery = null,
            string modifiedQuery = null)
        {
            // Try MySQL-specific error extraction first
            if (ex is MySqlException myEx)
            {
                // The MySQL extractor gets both the query before replacements and the text that
                // ran.
                return DatabaseErrorExtractor.ExtractMySqlError(myEx, originalQuery, modifiedQuery);
            }

            // Fall back to base implementation
            return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
        }

        /// <summary>
        /// Maps MySQL column type to JavaScript type
        /// </summary>
        protected override (string typeName, string jsType) GetColumnTypeInfo(System.Data.IDataReader reader, int columnIndex)
        {
            try
            {
                // Any exception while reading the type name yields ("unknown", "string") rather
                // than failing the read.
                var sqlType = reader.GetDataTypeName(columnIndex);
                var jsType = MySqlTypeMapping.MapToJsType(sqlType);
                return (sqlType, jsType);
            }
            catch
            {
                return ("unknown", "string");
            }
        }

        /// <summary>
        /// Builds count query for MySQL
        /// </summary>
        public override string BuildCountQuery(string originalQuery)
        {
            string trimmed = originalQuery.Trim().TrimEnd(';');

            // LIMIT, OFFSET and ORDER BY are removed so the count covers every row, not just one
            // page.
            trimmed = DatabaseQueryHelpers.StripLimitAtDepthZero(trimmed);
            trimmed = DatabaseQueryHelpers.StripOffsetAtDepthZero(trimmed);
            trimmed = DatabaseQueryHelpers.StripOrderBy(trimmed);

            // The whole trimmed text is wrapped, so a query starting with WITH ends up inside the
            // subquery.
            return "SELECT COUNT(*) as total_count FROM (" + trimmed + ") AS count_query_wrapper";
        }
    }
}
