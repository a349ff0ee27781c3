using System.Globalization;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Datas de período das medidas: cada data vai para o início do seu período (dia; semana a partir
/// do dia de início pedido; mês; bimestre, trimestre, semestre e ano contados a partir de janeiro).
/// </summary>
public static class PeriodCalculator
{
    /// <summary>
    /// Dia do registro, sem horário, tomado como referência do período.
    /// </summary>
    public static DateTime GetPeriod(DateTime date, EReportPeriod period, EWeekStartDay weekStartDay) => date.Date;

    /// <summary>
    /// Primeiro dia do período que contém a data.
    /// </summary>
    public static DateTime GetPeriodStartDate(DateTime date, EReportPeriod period, EWeekStartDay weekStartDay)
    {
        var day = date.Date;
        return period switch
        {
            EReportPeriod.Day => day,
            EReportPeriod.Week => day.AddDays(-(((int)day.DayOfWeek - (int)weekStartDay + 7) % 7)),
            EReportPeriod.Mensal => MonthStart(day, 1),
            EReportPeriod.Bimestral => MonthStart(day, 2),
            EReportPeriod.Quarter => MonthStart(day, 3),
            EReportPeriod.Semestral => MonthStart(day, 6),
            EReportPeriod.Anual => MonthStart(day, 12),
            _ => throw new ArgumentOutOfRangeException(nameof(period), period, "Período não suportado")
        };
    }

    /// <summary>
    /// Chave do período no formato "yyyy-MM-dd", que ordena como data.
    /// </summary>
    public static string FormatPeriodDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTime MonthStart(DateTime day, int months) =>
        new(day.Year, (day.Month - 1) / months * months + 1, 1);
}
