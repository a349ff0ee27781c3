/*
 * Turns connection settings into a Firebird connection string, rewrites SQL text to add a row
 * limit, FIRST/SKIP paging or a row count, runs a query and names each column's type.
 * ExecuteQueryAsync applies the query replacements, builds the connection string, opens a
 * connection, runs the resulting text and hands the reader to ReadDataReaderAsync. Any exception
 * in that path is logged and returned as a failed DatabaseReadResult instead of being thrown. The
 * rewriting methods only transform strings, using DatabaseQueryHelpers to find FIRST, SKIP, UNION
 * ALL, ORDER BY and a leading CTE.
 */
using FirebirdSql.Data.FirebirdClient;
using MeasureApi.Models;
using MeasureApi.Services.Database.Mappings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace MeasureApi.Services.Database.Engines
{
    /// <summary>
    /// Database engine implementation for Firebird databases
    /// </summary>
    public class FirebirdDatabaseEngine : BaseDatabaseEngine
    {
        public override string DatabaseType => "firebird";
        public override string DisplayName => "Firebird";

        public FirebirdDatabaseEngine(ILogger<FirebirdDatabaseEngine> logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Builds connection string for Firebird
        /// </summary>
        public override string BuildConnectionString(DbConnectionSettings settings)
        {
            // A non-empty ConnectionString is returned as is, so Host, Port and the credentials
            // are then ignored.
            if (!string.IsNullOrEmpty(settings.ConnectionString))
                return settings.ConnectionString;

            // Missing values fall back to localhost, port 3050 and empty strings for database,
            // user and password.
            var builder = new FbConnectionStringBuilder
            {
                DataSource = settings.Host ?? "localhost",
                Port = settings.Port ?? 3050,
                Database = settings.GetDatabaseName() ?? "",
                UserID = settings.Username ?? "",
                Password = settings.Password ?? ""
            };

            return builder.ConnectionString;
        }

        /// <summary>
        /// Aplica limite via FIRST, mantendo a query se já houver FIRST/SKIP no nível externo
        /// </summary>
        public override string ApplyLimit(string query, int limit)
        {
            // When FIRST or SKIP is already present the query is returned untouched and limit is
            // ignored.
            if (DatabaseQueryHelpers.HasFirstSkipAtDepthZero(query))
                return query;

            // For UNION ALL, FIRST after the first SELECT would limit only the first branch, so the
            // whole union is wrapped instead, with any CTE kept in front of the wrapper.
            if (DatabaseQueryHelpers.HasUnionAllAtDepthZero(query))
            {
                var (cte, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(query.Trim().TrimEnd(';'));
                // When the CTE part is empty the interpolated text starts with a space, which
                // TrimStart removes.
                return $"{cte} SELECT FIRST {limit} * FROM ({mainQuery}) AS limit_wrapper".TrimStart();
            }

            return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, limit, skip: 0);
        }

        /// <summary>
        /// Aplica paginação no padrão Firebird (FIRST n SKIP m)
        /// </summary>
        public override string ApplyPagination(string query, int pageNumber, int pageSize)
        {
            // pageNumber counts from 1: page 3 with pageSize 20 gives offset 40, and page 1 gives
            // 0.
            int firebirdOffset = (pageNumber - 1) * pageSize;
            query = query.Trim().TrimEnd(';');

            // A query that already carries both FIRST and SKIP keeps its own paging and is
            // returned trimmed, ignoring pageNumber and pageSize.
            if (DatabaseQueryHelpers.HasFirstSkipPairClause(query))
                return query;

            // Otherwise a lone FIRST or SKIP is removed so the one added below is the only one.
            query = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(query);

            if (DatabaseQueryHelpers.HasUnionAllAtDepthZero(query))
            {
                var (cte, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(query);
                // ORDER BY is removed from the union text and ORDER BY 1 is put on the wrapper, so
                // rows are paged in the order of the first column.
                mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

                var paginateClause = $"SELECT FIRST {pageSize} SKIP {firebirdOffset} * FROM ({mainQuery}) AS paginated_wrapper ORDER BY 1";

                if (!string.IsNullOrEmpty(cte))
                    return cte + " " + paginateClause;

                return paginateClause;
            }

            // Without an ORDER BY each page would be cut from rows in no set order, so the first
            // column is used as the sort key.
            if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
                query += " ORDER BY 1";

            return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, pageSize, firebirdOffset);
        }

        /// <summary>
        /// Executes query on Firebird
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
                var connectionString = BuildConnectionString(settings);

                using var connection = new FbConnection(connectionString);
                await connection.OpenAsync();

                using var cmd = connection.CreateCommand();
                cmd.CommandText = finalQuery;
                // A CommandTimeout of 0 means the command waits with no time limit.
                cmd.CommandTimeout = 0;

                using var reader = await cmd.ExecuteReaderAsync();
                // The using declarations keep the reader, command and connection open until
                // ReadDataReaderAsync has finished, then dispose them in reverse order.
                return await ReadDataReaderAsync(reader);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Erro ao executar query Firebird");

                // Both the query before replacements and the text that ran are passed; error
                // positions refer to the text that ran.
                var details = ExtractErrorDetails(ex, originalQuery, finalQuery);
                // The detail message is preferred; the fallback text is used when no details or no
                // message come back.
                return new DatabaseReadResult
                {
                    Success = false,
                    Error = details?.Message ?? $"Erro ao executar query Firebird: {ex.Message}",
                    ErrorDetails = details
                };
            }
        }

        /// <summary>
        /// Maps Firebird column type to JavaScript type
        /// </summary>
        protected override (string typeName, string jsType) GetColumnTypeInfo(System.Data.IDataReader reader, int columnIndex)
        {
            try
            {
                // Any exception while reading the type name yields ("unknown", "string") instead
                // of failing the whole read.
                var sqlType = reader.GetDataTypeName(columnIndex);
                var jsType = FirebirdTypeMapping.MapToJsType(sqlType);
                return (sqlType, jsType);
            }
            catch
            {
                return ("unknown", "string");
            }
        }

        /// <summary>
        /// Builds count query for Firebird
        /// </summary>
        public override string BuildCountQuery(string originalQuery)
        {
            string trimmed = originalQuery.Trim().TrimEnd(';');

            // FIRST/SKIP and ORDER BY are removed so the count covers every row of the query, not
            // just one page.
            trimmed = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(trimmed);
            trimmed = DatabaseQueryHelpers.StripOrderBy(trimmed);

            var (cte, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(trimmed);

            // A CTE is kept in front of the outer SELECT so the names it defines stay visible to
            // the wrapped main query.
            if (!string.IsNullOrEmpty(cte))
                return cte + " SELECT COUNT(*) as total_count FROM (" + mainQuery + ") AS count_query_wrapper";

            return "SELECT COUNT(*) as total_count FROM (" + trimmed + ") AS count_query_wrapper";
        }
    }
}
