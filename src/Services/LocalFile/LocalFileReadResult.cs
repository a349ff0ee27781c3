/*
 * Result of a spreadsheet read: success flag, error text, field names and rows of values.
 */
namespace MeasureApi.Services.LocalFile;

public class LocalFileReadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();
}
