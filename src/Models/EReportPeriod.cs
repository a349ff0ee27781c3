namespace MeasureApi.Models;

/// <summary>
/// Enum para os períodos suportados pelo IExecutionService (duplicado aqui para referência).
/// </summary>
public enum EReportPeriod
{
    /// <summary>
    /// Monthly - Executa uma vez ao mês (no primeiro dia do mês)
    /// </summary>
    Mensal = 0,

    /// <summary>
    /// Two-monthly - Executa a cada 2 meses (nos dias 1 dos meses pares: fevereiro, abril, junho, agosto, outubro, dezembro)
    /// </summary>
    Bimestral = 1,

    /// <summary>
    /// Quarterly - Executa a cada 3 meses (nos dias 1 dos meses: janeiro, abril, julho, outubro)
    /// </summary>
    Quarter = 2,

    /// <summary>
    /// Semi-annual - Executa a cada 6 meses (nos dias 1 dos meses: janeiro e julho)
    /// </summary>
    Semestral = 3,

    /// <summary>
    /// Annual - Executa uma vez por ano (no dia 1 de janeiro)
    /// </summary>
    Anual = 5,

    /// <summary>
    /// Weekly - Executa uma vez por semana
    /// </summary>
    Week = 6,

    /// <summary>
    /// Daily - Executa uma vez por dia
    /// </summary>
    Day = 7
}
