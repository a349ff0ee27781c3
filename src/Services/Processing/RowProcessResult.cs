/*
 * Result holders for the field processor: one row or many processed rows, plus the formula errors
 * found while processing them.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public class RowProcessResult
{
    public Dictionary<string, object?> Item { get; set; } = new();
    public List<FormulaErrorDto> Errors { get; set; } = new();
}

public class RowsProcessResult
{
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public List<FormulaErrorDto> Errors { get; set; } = new();
}
