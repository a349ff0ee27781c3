// Stand-in for the Google.Apis.Sheets.v4 client library, written for this project because the
// package is not served here. Data classes hold only the REST JSON fields GoogleSheetsService reads,
// under their REST names, for Newtonsoft.
using Newtonsoft.Json;

namespace Google.Apis.Sheets.v4.Data;

/// <summary>values.get answer (only "values").</summary>
public class ValueRange
{
    /// <summary>Rows of cells: string, long, double or bool; absent when the range is empty.</summary>
    [JsonProperty("values")] public virtual IList<IList<object>>? Values { get; set; }
}

/// <summary>spreadsheets.get answer (only "sheets").</summary>
public class Spreadsheet
{
    [JsonProperty("sheets")] public virtual IList<Sheet>? Sheets { get; set; }
}

public class Sheet
{
    [JsonProperty("properties")] public virtual SheetProperties? Properties { get; set; }
    /// <summary>One GridData per requested range that falls on this sheet.</summary>
    [JsonProperty("data")] public virtual IList<GridData>? Data { get; set; }
}

public class SheetProperties
{
    [JsonProperty("title")] public virtual string? Title { get; set; }
    [JsonProperty("gridProperties")] public virtual GridProperties? GridProperties { get; set; }
}

public class GridProperties
{
    [JsonProperty("columnCount")] public virtual int? ColumnCount { get; set; }
}

public class GridData
{
    [JsonProperty("rowData")] public virtual IList<RowData>? RowData { get; set; }
}

public class RowData
{
    [JsonProperty("values")] public virtual IList<CellData>? Values { get; set; }
}

public class CellData
{
    [JsonProperty("effectiveFormat")] public virtual CellFormat? EffectiveFormat { get; set; }
}

public class CellFormat
{
    [JsonProperty("numberFormat")] public virtual NumberFormat? NumberFormat { get; set; }
}

public class NumberFormat
{
    /// <summary>TEXT, NUMBER, PERCENT, CURRENCY, DATE, TIME, DATE_TIME, SCIENTIFIC.</summary>
    [JsonProperty("type")] public virtual string? Type { get; set; }
}
