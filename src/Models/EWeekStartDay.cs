namespace MeasureApi.Models;

/// <summary>
/// Enum para os dias da semana que podem ser usados no WeekStartDay.
/// Sunday = 0, Monday = 1, Tuesday = 2, Wednesday = 3, Thursday = 4, Friday = 5, Saturday = 6
/// </summary>
public enum EWeekStartDay
{
    /// <summary>
    /// Domingo (0)
    /// </summary>
    Sunday = 0,
    
    /// <summary>
    /// Segunda-feira (1)
    /// </summary>
    Monday = 1,
    
    /// <summary>
    /// Terça-feira (2)
    /// </summary>
    Tuesday = 2,
    
    /// <summary>
    /// Quarta-feira (3)
    /// </summary>
    Wednesday = 3,
    
    /// <summary>
    /// Quinta-feira (4)
    /// </summary>
    Thursday = 4,
    
    /// <summary>
    /// Sexta-feira (5)
    /// </summary>
    Friday = 5,
    
    /// <summary>
    /// Sábado (6)
    /// </summary>
    Saturday = 6
}
