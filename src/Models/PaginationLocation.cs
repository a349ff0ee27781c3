/*
 * Places a pagination value can go: Param, Header, Body or Url, numbered explicitly.
 */
namespace MeasureApi.Models;

public enum PaginationLocation
{
    Param = 0,
    Header = 1,
    Body = 2,
    Url = 3
}
