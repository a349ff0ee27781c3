namespace MeasureApi.Services.Database;

/// <summary>
/// Resultado da execução de uma query SQL em qualquer banco de dados
/// </summary>
public class DatabaseReadResult
{
    /// <summary>
    /// Rows holds values by position and matches Fields by index.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();
    /// <summary>
    /// Definições estruturadas de colunas retornadas pela query, incluindo metadados de tipos e precisão
    /// </summary>
    public List<Models.ColumnDefinitionDto>? ColumnDefinitions { get; set; }
    
    /// <summary>
    /// Detalhes estruturados do erro caso a execução tenha falhado
    /// </summary>
    public DatabaseErrorDetails? ErrorDetails { get; set; }
}

/// <summary>
/// Detalhes estruturados de um erro de banco de dados
/// </summary>
public class DatabaseErrorDetails
{
    public string Message { get; set; } = string.Empty;
    public string? OriginalMessage { get; set; }
    public int? LineNumber { get; set; }
    public int? ColumnNumber { get; set; }
    public int? ErrorCode { get; set; }
    public string? ErrorType { get; set; }
    public string? Suggestion { get; set; }
    /// <summary>
    /// Set when the unpaged query succeeds but the paged version fails; ModifiedQuery then holds
    /// the rewritten SQL.
    /// </summary>
    public bool IsPaginationError { get; set; }
    public bool IsLimitError { get; set; }
    public string? OriginalQuery { get; set; }
    public string? ModifiedQuery { get; set; }
}
