/*
 * Verifies that mapping a date to its period with GetPeriod, then back with GetPeriodStartDate,
 * lands on the first day of that period as written by FormatPeriodDate.
 */
using MeasureApi.Models;
using MeasureApi.Services.Processing;

namespace MeasureApi.Tests.Processing;

public class PeriodCalculatorTests
{
    /// <summary>
    /// Sunday the 17th shows the week setting at work: with Sunday weeks it starts its own week,
    /// and with Monday weeks it belongs to the week of Monday the 11th. Bimestral blocks start in
    /// odd months, so 28 February falls in the block from 1 January.
    /// </summary>
    [Theory]
    // 2025-08-20 é quarta-feira e 2025-08-17, domingo
    [InlineData("2025-08-20 17:45", EReportPeriod.Day, EWeekStartDay.Monday, "2025-08-20")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Week, EWeekStartDay.Monday, "2025-08-18")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Week, EWeekStartDay.Sunday, "2025-08-17")]
    [InlineData("2025-08-17 08:00", EReportPeriod.Week, EWeekStartDay.Sunday, "2025-08-17")]
    [InlineData("2025-08-17 08:00", EReportPeriod.Week, EWeekStartDay.Monday, "2025-08-11")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Mensal, EWeekStartDay.Monday, "2025-08-01")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Bimestral, EWeekStartDay.Monday, "2025-07-01")]
    [InlineData("2025-02-28 00:00", EReportPeriod.Bimestral, EWeekStartDay.Monday, "2025-01-01")]
    [InlineData("2025-06-30 23:59", EReportPeriod.Quarter, EWeekStartDay.Monday, "2025-04-01")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Semestral, EWeekStartDay.Monday, "2025-07-01")]
    [InlineData("2025-08-20 17:45", EReportPeriod.Anual, EWeekStartDay.Monday, "2025-01-01")]
    public void PeriodKey_IsTheStartOfThePeriod(string date, EReportPeriod period, EWeekStartDay weekStart, string expected)
    {
        // The invariant culture keeps the yyyy-MM-dd HH:mm inputs parsing the same way under any
        // machine culture.
        var value = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture);

        var start = PeriodCalculator.GetPeriodStartDate(PeriodCalculator.GetPeriod(value, period, weekStart), period, weekStart);

        Assert.Equal(expected, PeriodCalculator.FormatPeriodDate(start));
    }
}
