/*
 * Pagination strategies, with None as the zero default value.
 */
namespace MeasureApi.Models;

public enum PaginationType
{
    None = 0,
    PageNumber = 1,
    DateRange = 2,
    OffsetLimit = 3,
    Cursor = 4,
    LinkInBody = 5,
    LinkInHeader = 6
}
