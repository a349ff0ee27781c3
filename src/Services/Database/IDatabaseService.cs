using MeasureApi.Models;

namespace MeasureApi.Services.Database;

/// <summary>
/// Interface para o serviço de banco de dados.
/// Orquestra as engines de banco de dados.
/// Registrado como Singleton.
/// </summary>
public interface IDatabaseService
{
    /// <summary>
    /// Only settings and query are required; replacements and limitDataCount default to null.
    /// </summary>
    Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings, 
        string query, 
        Dictionary<string, string>? queryReplacements = null,
        int? limitDataCount = null);

    Task<DatabaseTestConnectionResponse> TestConnectionAsync(DbConnectionSettings settings);

    /// <summary>
    /// pageNumber is 1-based, as in IDatabaseEngine.ApplyPagination. With the defaults, page 1 and
    /// size 10, this asks for the first ten rows.
    /// </summary>
    Task<DatabaseExecutePaginatedQueryResponse> ExecutePaginatedQueryAsync(
        DbConnectionSettings settings, 
        string query,
        Dictionary<string, string>? queryReplacements = null,
        int pageNumber = 1, 
        int pageSize = 10);

    /// <summary>
    /// Busca a estrutura do banco de dados organizada em 3 níveis: Queries > Schemas > Tabelas.
    /// </summary>
    Task<DatabaseGetStructureResponse> GetDatabaseStructureAsync(DbConnectionSettings settings);

    /// <summary>
    /// Busca as colunas de uma tabela específica.
    /// </summary>
    Task<DatabaseGetTableColumnsResponse> GetTableColumnsAsync(
        DbConnectionSettings settings, 
        string schemaName, 
        string tableName);
}
