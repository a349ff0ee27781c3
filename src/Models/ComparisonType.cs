namespace MeasureApi.Models;

/// <summary>
/// Tipos de comparação para avaliação condicional de medidas calculadas.
/// </summary>
public enum ComparisonType
{
    /// <summary>
    /// Igual: Compara se os valores são exatamente iguais.
    /// </summary>
    Equal = 1,   // Igual
    
    /// <summary>
    /// Maior: Compara se o valor é maior que o critério.
    /// </summary>
    Bigger = 2,  // Maior que
    
    /// <summary>
    /// Maior ou Igual: Compara se o valor é maior ou igual ao critério.
    /// </summary>
    BiggerOrEqual = 3, // Maior ou igual
    
    /// <summary>
    /// Menor: Compara se o valor é menor que o critério.
    /// </summary>
    Smaller = 4, // Menor que
    
    /// <summary>
    /// Menor ou Igual: Compara se o valor é menor ou igual ao critério.
    /// </summary>
    SmallerOrEqual = 5, // Menor ou igual
    
    /// <summary>
    /// Diferente: Compara se os valores são diferentes.
    /// </summary>
    Different = 6, // Diferente
    
    /// <summary>
    /// Contém: Verifica se o valor contém a substring do critério.
    /// </summary>
    Contains = 7, // Contém
    
    /// <summary>
    /// Não Contém: Verifica se o valor não contém a substring do critério.
    /// </summary>
    NotContains = 8, // Não contém
    
    /// <summary>
    /// Inicia Com: Verifica se o valor começa com a substring do critério.
    /// </summary>
    StartsWith = 9, // Inicia com
    
    /// <summary>
    /// Termina Com: Verifica se o valor termina com a substring do critério.
    /// </summary>
    EndsWith = 10, // Termina com
    
    /// <summary>
    /// Diferença de Períodos em Meses: Calcula a diferença em meses entre duas datas.
    /// </summary>
    DifferentsMonthsPeriods = 11 // Diferença de períodos em meses
}
