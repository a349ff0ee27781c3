/*
 * Runs FieldProcessor over rows that are already normalised. It checks how calculated fields read
 * row values and other calculated values, how failures are recorded, how Time values are
 * converted, and that a reused processor takes each call's own field list.
 */
using MeasureApi.Models;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests.Processing;

public class FieldProcessorTests
{
    private static CubeFieldDto Field(string name, string? formula = null) => new() { Id = name, Name = name, IsSelected = true, Formula = formula };

    [Fact]
    public void CalculatedFields_ReadRowValuesAndEarlierCalculatedValues_AndReportFailures()
    {
        var processor = new FieldProcessor(NullLogger<FieldProcessor>.Instance);
        var rows = new List<Dictionary<string, object?>> { new() { ["preco"] = 2.5, ["quantidade"] = 4, ["hora"] = 0.5 } };
        // Total Mais Um is listed before Total yet reads it, and references use both the [x] and
        // ${x} forms.
        var fields = new List<CubeFieldDto>
        {
            Field("Total Mais Um", "${Total} + 1"),
            Field("Preço"), Field("Quantidade"),
            new() { Id = "Hora", Name = "Hora", IsSelected = true, FieldValueType = FieldValueType.Time },
            Field("Total", "[preco] * ${Quantidade}"),
            Field("Caro", "[total] > 5"),
            Field("Falha", "[inexistente] + 1"),
            Field("Por Zero", "[preco] / 0"),
        };

        var result = processor.ProcessRows(rows, fields);

        var row = result.Rows[0];
        // 2.5 × 4 = 10, and Total Mais Um is then 10 + 1 = 11.
        Assert.Equal(10.0, Convert.ToDouble(row["total"]));
        Assert.Equal(11.0, Convert.ToDouble(row["total_mais_um"]));
        Assert.Equal(true, row["caro"]);
        // A failing formula leaves its field null and adds an entry to result.Errors.
        Assert.Null(row["falha"]);
        Assert.Null(row["por_zero"]);
        Assert.Equal(new[] { "falha", "por_zero" }, result.Errors.Select(e => e.FieldName).Order());
        Assert.Contains("inexistente", result.Errors.Single(e => e.FieldName == "falha").Error);
        // Hora guardada como fração do dia, como nas planilhas
        Assert.Equal(new TimeSpan(12, 0, 0), Assert.IsType<DateTime>(row["hora"]).TimeOfDay);
        // ProcessRow tags each error with the row index it is given; there are two failing fields,
        // so [7, 7].
        Assert.Equal(new[] { 7, 7 }, processor.ProcessRow(rows[0], fields, 7).Errors.Select(e => e.RowIndex));
    }

    [Fact]
    public void SecondCubeWithSameNameLengths_IsProcessedWithItsOwnFields()
    {
        // The same instance is reused below with field lists of equal length, so each result must
        // come from that call's own fields.
        var processor = new FieldProcessor(NullLogger<FieldProcessor>.Instance);
        var row = new Dictionary<string, object?> { ["id"] = 1, ["nome"] = "Ana", ["data"] = "2025-01-10" };

        processor.ProcessRows(new() { row }, new() { Field("id"), Field("nome") });
        var second = processor.ProcessRows(new() { row }, new() { Field("id"), Field("data") });

        // Only the fields of the second call appear in the row.
        Assert.Equal(new[] { "data", "id" }, second.Rows[0].Keys.Order());
        Assert.Equal("2025-01-10", second.Rows[0]["data"]);

        // Só a fórmula ou só a seleção muda
        processor.ProcessRows(new() { row }, new() { Field("id"), Field("dobro", "[id] * 2") });
        // Only the formula changes, from × 2 to × 3, and id 1 must give 3.
        Assert.Equal(3.0, Convert.ToDouble(processor.ProcessRows(new() { row }, new() { Field("id"), Field("dobro", "[id] * 3") }).Rows[0]["dobro"]));
        var unselected = new CubeFieldDto { Id = "dobro", Name = "dobro", Formula = "[id] * 3" };
        // An unselected calculated field is omitted from the row entirely.
        Assert.False(processor.ProcessRows(new() { row }, new() { Field("id"), unselected }).Rows[0].ContainsKey("dobro"));
    }
}
