/*
 * Request and response shapes for listing the sheets of a local file and for reading one page of
 * rows from a sheet chosen by index. Responses carry Success and Error next to their data.
 */
using System.Collections.Generic;

namespace MeasureApi.Models;

public class LocalFileListSheetsRequest
{
    public string? FilePath { get; set; }
    public string? FileType { get; set; }
}

public class LocalFileListSheetsResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<SheetInfo> Sheets { get; set; } = new();
}

public class SheetInfo
{
    public string SheetId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class LocalFileGetSheetPageRequest
{
    public string? FilePath { get; set; }
    public string? FileType { get; set; }
    public int SheetIndex { get; set; }
    public int PageNumber { get; set; }
    /// <summary>
    /// Used when the request omits PageSize.
    /// </summary>
    public int PageSize { get; set; } = 50;
}

public class LocalFileGetSheetPageResponse
{
    public bool Success { get; set; }
    public int? TotalRows { get; set; }
    public int? TotalCols { get; set; }
    public List<string> Headers { get; set; } = new();
    /// <summary>
    /// Cells are kept as object? so each value keeps its type when serialized.
    /// </summary>
    public List<List<object?>> Rows { get; set; } = new();
    public string? Error { get; set; }
}
