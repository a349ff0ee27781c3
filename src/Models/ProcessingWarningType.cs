namespace MeasureApi.Models;

/// <summary>
/// Tipo de aviso de processamento.
/// </summary>
public enum ProcessingWarningType
{
    /// <summary>
    /// Erro de configuração (campos, measures, filtros)
    /// </summary>
    ConfigurationError,
    
    /// <summary>
    /// Estrutura inválida dos dados retornados
    /// </summary>
    InvalidItemStructure,
    
    /// <summary>
    /// Data inválida no item
    /// </summary>
    InvalidItemDate,
    
    /// <summary>
    /// Valor inválido no item
    /// </summary>
    InvalidItemValue,
    
    /// <summary>
    /// Valor num item/medida ausente
    /// </summary>
    MissingItemValue,
    
    /// <summary>
    /// Data inválida no filtro
    /// </summary>
    InvalidFilterDate,
    
    /// <summary>
    /// Incompatibilidade de comparação de tipos no filtro
    /// </summary>
    InconsistentFilterComparison
}
