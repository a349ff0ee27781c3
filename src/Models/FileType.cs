/*
 * Local file formats, CSV or XLSX, with fixed integer values.
 */
namespace MeasureApi.Models;

public enum FileType
{
    Csv = 0,
    Xlsx = 1
}
