namespace MeasureApi.Models;

/// <summary>
/// Tipo de valor do campo para controle de validações de exibição na plataforma.
/// </summary>
public enum FieldValueType
{
    /// <summary>
    /// Seleção múltipla
    /// </summary>
    MultipleChoice = 1,
    
    /// <summary>
    /// Seleção única
    /// </summary>
    SingleChoice = 2,
    
    /// <summary>
    /// Texto
    /// </summary>
    Text = 3,
    
    /// <summary>
    /// Data
    /// </summary>
    Date = 4,
    
    /// <summary>
    /// Número
    /// </summary>
    Number = 5,
    
    /// <summary>
    /// Moeda
    /// </summary>
    Currency = 6,
    
    /// <summary>
    /// Booleano
    /// </summary>
    Boolean = 7,
    
    /// <summary>
    /// Decimal
    /// </summary>
    Decimal = 8,
    
    /// <summary>
    /// Tempo
    /// </summary>
    Time = 9,
    
    /// <summary>
    /// Lista
    /// </summary>
    List = 10
}
