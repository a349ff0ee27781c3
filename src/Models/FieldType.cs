namespace MeasureApi.Models;

/// <summary>
/// Tipo do campo para processamento no Measure API.
/// Corresponde a EMeasureFieldType no TelviRix.ExecutionService.
/// </summary>
public enum FieldType
{
    /// <summary>
    /// Campo de identificação
    /// </summary>
    Id = 0,
    
    /// <summary>
    /// Campo de data
    /// </summary>
    Date = 1,
    
    /// <summary>
    /// Campo de valor
    /// </summary>
    Value = 2,
    
    /// <summary>
    /// Campo de categoria
    /// </summary>
    Category = 3,
    
    /// <summary>
    /// Campo de itens
    /// </summary>
    Items = 4
}
