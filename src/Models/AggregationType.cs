namespace MeasureApi.Models;

/// <summary>
/// Tipo de agregação para cálculo de valor por período.
/// </summary>
public enum AggregationType
{
    // === Core aggregation operations ===
    /// <summary>
    /// Soma: Total numérico acumulado (SUM).
    /// </summary>
    Sum = 1,
    
    /// <summary>
    /// Média: Valor médio (AVG).
    /// </summary>
    Average = 2,
    
    /// <summary>
    /// Contagem: Número de registros (COUNT).
    /// </summary>
    Count = 3,
    
    /// <summary>
    /// Máximo: Maior valor (MAX).
    /// </summary>
    Max = 4,
    
    /// <summary>
    /// Mínimo: Menor valor (MIN).
    /// </summary>
    Min = 5,
    
    // === Composite operations ===
    /// <summary>
    /// Média da Contagem: Média do número de registros por entidade/grupo.
    /// Operação composta: AVG(COUNT(...) GROUP BY ...)
    /// </summary>
    CountAverage = 6,
    
    /// <summary>
    /// Última Contagem: Contagem de registros na última data do período.
    /// Operação composta: COUNT(...) WHERE date = MAX(date)
    /// </summary>
    CountLast = 7,
    
    /// <summary>
    /// Último Somatório: Soma dos valores na última data do período.
    /// Operação composta: SUM(...) WHERE date = MAX(date)
    /// </summary>
    SumLast = 8,
    
    /// <summary>
    /// Contagem do Primeiro Colaborador: Contagem de registros no primeiro valor ordenado de um campo.
    /// </summary>
    CountFirstOne = 9,
    
    /// <summary>
    /// Obter Último Valor do Registro: Retorna o valor do último registro (pode ser numérico ou string).
    /// Diferente de 'Last' que apenas ordena - este realmente retorna o valor completo.
    /// </summary>
    GetLastRegisterValue = 10,
    
    // === Extended aggregation operations ===
    /// <summary>
    /// Contagem de Distintos: Número de valores únicos.
    /// </summary>
    CountDistinct = 101,
    
    /// <summary>
    /// Mediana: Valor mediano.
    /// </summary>
    Median = 102,
    
    /// <summary>
    /// Primeiro: Primeiro valor numérico encontrado.
    /// </summary>
    First = 103,
    
    /// <summary>
    /// Último: Último valor numérico encontrado.
    /// </summary>
    Last = 104
}
