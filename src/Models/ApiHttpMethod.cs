/*
 * HTTP request verbs, each pinned to an explicit integer value.
 */
namespace MeasureApi.Models;

public enum ApiHttpMethod
{
    GET = 0,
    POST = 1,
    PUT = 2,
    DELETE = 3,
    PATCH = 4,
    HEAD = 5,
    OPTIONS = 6
}
