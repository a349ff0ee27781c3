/*
 * Where a pre-request token is sent: a header (zero) or a query parameter.
 */
namespace MeasureApi.Models;

public enum PreRequestTokenTarget
{
    Header = 0,
    QueryParam = 1
}
