using System.Data;
using System.Data.Common;
using MeasureApi.Models;

namespace MeasureApi.Services.Database;

/// <summary>
/// Base comum das engines de banco de dados: substituições na query, leitura do DataReader,
/// paginação padrão (LIMIT/OFFSET) e o ponto de extensão para detalhes de erro.
/// </summary>
public abstract class BaseDatabaseEngine : IDatabaseEngine
{
    protected ILogger Logger { get; }

    protected BaseDatabaseEngine(ILogger logger)
    {
        Logger = logger;
    }

    public abstract string DatabaseType { get; }
    public abstract string DisplayName { get; }

    public abstract string BuildConnectionString(DbConnectionSettings settings);
    public abstract string ApplyLimit(string query, int limit);
    public abstract Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null);

    /// <summary>
    /// Envolve a query (sem ';' final) numa subconsulta de contagem.
    /// </summary>
    public virtual string BuildCountQuery(string originalQuery)
    {
        return $"SELECT COUNT(*) as total_count FROM ({originalQuery.Trim().TrimEnd(';')}) AS count_query_wrapper";
    }

    /// <summary>
    /// Paginação padrão LIMIT/OFFSET (página a partir de 1). Uma query com OFFSET no nível 0 volta
    /// como está; um LIMIT no nível 0 é trocado pelo da página; sem ORDER BY no nível 0 ordena pela
    /// primeira coluna, para que as páginas não se sobreponham.
    /// </summary>
    public virtual string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        int offset = (pageNumber - 1) * pageSize;
        query = query.Trim().TrimEnd(';');

        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
            return query;

        query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);
        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
            query += " ORDER BY 1";

        return $"{query} LIMIT {pageSize} OFFSET {offset}";
    }

    /// <summary>
    /// Substitui cada chave encontrada na query pelo seu valor; sem substituições, a query volta
    /// intacta.
    /// </summary>
    protected string ApplyQueryReplacements(string query, Dictionary<string, string>? queryReplacements)
    {
        if (queryReplacements == null || queryReplacements.Count == 0)
            return query;

        foreach (var (key, value) in queryReplacements)
        {
            if (!string.IsNullOrEmpty(key))
                query = query.Replace(key, value ?? string.Empty);
        }
        return query;
    }

    /// <summary>
    /// Lê todas as linhas do reader: nomes das colunas, valores por posição (DBNull vira null) e as
    /// definições de coluna obtidas de GetColumnTypeInfo.
    /// </summary>
    protected async Task<DatabaseReadResult> ReadDataReaderAsync(DbDataReader reader)
    {
        var result = new DatabaseReadResult { Success = true, ColumnDefinitions = new List<ColumnDefinitionDto>() };
        int fieldCount = reader.FieldCount;

        for (int i = 0; i < fieldCount; i++)
        {
            var name = reader.GetName(i);
            var (typeName, jsType) = GetColumnTypeInfo(reader, i);
            result.Fields.Add(name);
            result.ColumnDefinitions.Add(new ColumnDefinitionDto
            {
                Name = name,
                OriginalDataType = typeName,
                DataTypeName = jsType
            });
        }

        while (await reader.ReadAsync())
        {
            var row = new List<object?>(fieldCount);
            for (int i = 0; i < fieldCount; i++)
            {
                var value = reader.GetValue(i);
                row.Add(value is DBNull ? null : value);
            }
            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Detalhes estruturados do erro. A base não conhece campos de nenhum provedor e retorna null;
    /// as engines então usam seus próprios textos de erro.
    /// </summary>
    protected virtual DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        return null;
    }

    /// <summary>
    /// Tipo original da coluna e o tipo JavaScript correspondente.
    /// </summary>
    protected abstract (string? typeName, string jsType) GetColumnTypeInfo(IDataReader reader, int columnIndex);
}
