using MeasureApi.Models;

namespace MeasureApi.Services.Database;

/// <summary>
/// Interface base para engines de banco de dados.
/// Cada banco de dados implementa esta interface.
/// </summary>
public interface IDatabaseEngine
{
    /// <summary>
    /// Tipo do banco de dados suportado por esta engine.
    /// </summary>
    string DatabaseType { get; }

    /// <summary>
    /// Nome de exibição do banco de dados.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Executa uma query no banco de dados.
    /// </summary>
    /// <param name="settings">Configurações de conexão</param>
    /// <param name="query">Query SQL a ser executada</param>
    /// <param name="queryReplacements">Dicionário de placeholders a serem substituídos na query</param>
    /// <returns>Resultado da leitura com as linhas ou erro</returns>
    Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings, 
        string query, 
        Dictionary<string, string>? queryReplacements = null);

    /// <summary>
    /// Constrói a connection string específica do banco.
    /// </summary>
    /// <param name="settings">Configurações de conexão</param>
    /// <returns>Connection string formatada</returns>
    string BuildConnectionString(DbConnectionSettings settings);

    /// <summary>
    /// Monta a query de contagem a partir da query original.
    /// </summary>
    string BuildCountQuery(string originalQuery);

    /// <summary>
    /// Aplica o LIMIT à query de forma compatível com o banco de dados.
    /// </summary>
    /// <param name="query">Query original</param>
    /// <param name="limit">Número máximo de registros</param>
    /// <returns>Query com limite aplicado</returns>
    string ApplyLimit(string query, int limit);

    /// <summary>
    /// Aplica a paginação à query de forma compatível com o banco de dados.
    /// </summary>
    /// <param name="query">Query original</param>
    /// <param name="pageNumber">Número da página (1-indexed)</param>
    /// <param name="pageSize">Tamanho da página (obrigatório)</param>
    /// <returns>Query com paginação aplicada</returns>
    string ApplyPagination(string query, int pageNumber, int pageSize);
}
