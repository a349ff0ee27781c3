namespace MeasureApi.Models;

/// <summary>
/// Unidade de período para paginação por data.
/// </summary>
public enum PaginationDatePeriod
{
    /// <summary>
    /// Meses (ex: 2M = 2 meses)
    /// </summary>
    Month = 0,
    
    /// <summary>
    /// Anos (ex: 1Y = 1 ano)
    /// </summary>
    Year = 1
}
