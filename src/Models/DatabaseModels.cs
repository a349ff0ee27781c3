/*
 * Request and response DTOs for database operations: testing a connection, running a query one
 * page at a time, and reading the schema tree and a table's columns with foreign keys. Each
 * request type carries its own DbConnectionSettings rather than pointing to an earlier one.
 * Responses share a Success flag and an Error text. Most of their list properties start as empty
 * lists, so a failed response still serializes arrays instead of null. Property names are
 * identical for Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

/// <summary>
/// Definição de uma coluna retornada por uma query
/// </summary>
public class ColumnDefinitionDto
{
    /// <summary>
    /// Defaults to an empty string when the JSON omits it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Unlike DataTypeName, this has no default and stays null when absent.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("originalDataType")]
    [JsonPropertyName("originalDataType")]
    public string? OriginalDataType { get; set; }

    [Newtonsoft.Json.JsonProperty("dataTypeName")]
    [JsonPropertyName("dataTypeName")]
    public string DataTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Length, Precision and Scale are nullable, so a column type without them can leave them unset
    /// instead of reporting 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("length")]
    [JsonPropertyName("length")]
    public int? Length { get; set; }

    [Newtonsoft.Json.JsonProperty("precision")]
    [JsonPropertyName("precision")]
    public int? Precision { get; set; }

    [Newtonsoft.Json.JsonProperty("scale")]
    [JsonPropertyName("scale")]
    public int? Scale { get; set; }

    /// <summary>
    /// This is three-state (true, false or null). Contrast TableColumnInfo.Nullable, which is a
    /// plain bool that defaults to false.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("nullable")]
    [JsonPropertyName("nullable")]
    public bool? Nullable { get; set; }

    [Newtonsoft.Json.JsonProperty("tableName")]
    [JsonPropertyName("tableName")]
    public string? TableName { get; set; }
}

/// <summary>
/// Requisição de teste de conexão com banco de dados
/// </summary>
public class DatabaseTestConnectionRequest
{
    /// <summary>
    /// Nullable, so a body without settings still deserializes, with Settings left null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("settings")]
    [JsonPropertyName("settings")]
    public DbConnectionSettings? Settings { get; set; }
}

/// <summary>
/// Resultado do teste de conexão
/// </summary>
public class DatabaseTestConnectionResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Error and Message are separate fields, so a response can carry either, both or neither.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [Newtonsoft.Json.JsonProperty("message")]
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Requisição de execução paginada de uma query
/// </summary>
public class DatabaseExecutePaginatedQueryRequest
{
    [Newtonsoft.Json.JsonProperty("settings")]
    [JsonPropertyName("settings")]
    public DbConnectionSettings? Settings { get; set; }

    [Newtonsoft.Json.JsonProperty("query")]
    [JsonPropertyName("query")]
    public string? Query { get; set; }

    /// <summary>
    /// Cada chave encontrada na query é substituída pelo seu valor
    /// </summary>
    [Newtonsoft.Json.JsonProperty("queryReplacements")]
    [JsonPropertyName("queryReplacements")]
    public Dictionary<string, string>? QueryReplacements { get; set; }

    /// <summary>
    /// Página desejada, a partir de 1
    /// </summary>
    [Newtonsoft.Json.JsonProperty("pageNumber")]
    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Defaults to 10. With PageNumber's default of 1, a request that omits both asks for page 1
    /// with 10 rows.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("pageSize")]
    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; } = 10;
}

/// <summary>
/// Uma página de resultados de uma query
/// </summary>
public class DatabaseExecutePaginatedQueryResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Starts empty rather than null, like Rows, so clients can iterate both without null checks.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("fields")]
    [JsonPropertyName("fields")]
    public List<string> Fields { get; set; } = new();

    /// <summary>
    /// Each inner list is one row of values. The object? type lets a single row mix numbers, text
    /// and nulls.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("rows")]
    [JsonPropertyName("rows")]
    public List<List<object?>> Rows { get; set; } = new();

    /// <summary>
    /// Nullable and without a default, unlike Fields, so it may be omitted entirely.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("columnDefinitions")]
    [JsonPropertyName("columnDefinitions")]
    public List<ColumnDefinitionDto>? ColumnDefinitions { get; set; }

    [Newtonsoft.Json.JsonProperty("totalRowCount")]
    [JsonPropertyName("totalRowCount")]
    public int TotalRowCount { get; set; }

    [Newtonsoft.Json.JsonProperty("currentPage")]
    [JsonPropertyName("currentPage")]
    public int CurrentPage { get; set; }

    [Newtonsoft.Json.JsonProperty("pageSize")]
    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }

    /// <summary>
    /// Stored as a long, whereas GetDistinctFilterValuesResponse uses a double for the property of
    /// the same name.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("executionTimeMs")]
    [JsonPropertyName("executionTimeMs")]
    public long ExecutionTimeMs { get; set; }
}

/// <summary>
/// Requisição da estrutura (schemas, tabelas e views) do banco
/// </summary>
public class DatabaseGetStructureRequest
{
    [Newtonsoft.Json.JsonProperty("settings")]
    [JsonPropertyName("settings")]
    public DbConnectionSettings? Settings { get; set; }
}

/// <summary>
/// Estrutura do banco de dados
/// </summary>
public class DatabaseGetStructureResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Schemas nest tables: each DatabaseSchemaInfo owns its own TableEntryInfo list.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("schemas")]
    [JsonPropertyName("schemas")]
    public List<DatabaseSchemaInfo> Schemas { get; set; } = new();
}

/// <summary>
/// Um schema e seus objetos
/// </summary>
public class DatabaseSchemaInfo
{
    [Newtonsoft.Json.JsonProperty("schemaName")]
    [JsonPropertyName("schemaName")]
    public string SchemaName { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("tables")]
    [JsonPropertyName("tables")]
    public List<TableEntryInfo> Tables { get; set; } = new();
}

/// <summary>
/// Uma tabela ou view
/// </summary>
public class TableEntryInfo
{
    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// "TABLE" ou "VIEW"
    /// </summary>
    [Newtonsoft.Json.JsonProperty("objectType")]
    [JsonPropertyName("objectType")]
    public string ObjectType { get; set; } = "TABLE";
}

/// <summary>
/// Requisição das colunas de uma tabela
/// </summary>
public class DatabaseGetTableColumnsRequest
{
    [Newtonsoft.Json.JsonProperty("settings")]
    [JsonPropertyName("settings")]
    public DbConnectionSettings? Settings { get; set; }

    /// <summary>
    /// SchemaName and TableName together identify the table. Both are nullable strings with no
    /// default.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("schemaName")]
    [JsonPropertyName("schemaName")]
    public string? SchemaName { get; set; }

    [Newtonsoft.Json.JsonProperty("tableName")]
    [JsonPropertyName("tableName")]
    public string? TableName { get; set; }
}

/// <summary>
/// Colunas e chaves estrangeiras de uma tabela
/// </summary>
public class DatabaseGetTableColumnsResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [Newtonsoft.Json.JsonProperty("columns")]
    [JsonPropertyName("columns")]
    public List<TableColumnInfo> Columns { get; set; } = new();

    /// <summary>
    /// Starts empty, so a table without foreign keys reports an empty list.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("foreignKeys")]
    [JsonPropertyName("foreignKeys")]
    public List<ForeignKeyInfo> ForeignKeys { get; set; } = new();
}

/// <summary>
/// Uma coluna de tabela
/// </summary>
public class TableColumnInfo
{
    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("dataType")]
    [JsonPropertyName("dataType")]
    public string DataType { get; set; } = string.Empty;

    /// <summary>
    /// A plain bool that defaults to false, so an omitted value reads as not nullable.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("nullable")]
    [JsonPropertyName("nullable")]
    public bool Nullable { get; set; }

    /// <summary>
    /// Defaults to 0 when absent. This type does not fix whether positions start at 0 or 1.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("ordinalPosition")]
    [JsonPropertyName("ordinalPosition")]
    public int OrdinalPosition { get; set; }

    [Newtonsoft.Json.JsonProperty("description")]
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("isPrimaryKey")]
    [JsonPropertyName("isPrimaryKey")]
    public bool IsPrimaryKey { get; set; }
}

/// <summary>
/// Uma chave estrangeira: coluna local e a coluna referenciada
/// </summary>
public class ForeignKeyInfo
{
    /// <summary>
    /// One instance links a single local column to a single referenced column, so a key over
    /// several columns needs one entry per column pair.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("fkSchema")]
    [JsonPropertyName("fkSchema")]
    public string FkSchema { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("fkTable")]
    [JsonPropertyName("fkTable")]
    public string FkTable { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("fkColumn")]
    [JsonPropertyName("fkColumn")]
    public string FkColumn { get; set; } = string.Empty;

    /// <summary>
    /// The Pk fields name the referenced side, and the Fk fields name the referencing table.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("pkSchema")]
    [JsonPropertyName("pkSchema")]
    public string PkSchema { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("pkTable")]
    [JsonPropertyName("pkTable")]
    public string PkTable { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("pkColumn")]
    [JsonPropertyName("pkColumn")]
    public string PkColumn { get; set; } = string.Empty;
}
