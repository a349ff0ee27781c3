/*
 * Defines the two shapes of API call results: ApiResult carries rows as a list of
 * column-name-to-value maps, and ApiSingleResult carries one untyped body with content type,
 * status and headers, which PreRequestAuthService reads to extract a token.
 */
using System.Text.Json;
using MeasureApi.Models;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MeasureApi.Services.Api;

public class ApiResult
{
    public bool Success { get; set; }
    public List<Dictionary<string, object?>>? Data { get; set; }
    public string? Error { get; set; }
    public int? StatusCode { get; set; }
    public Dictionary<string, string>? ResponseHeaders { get; set; }
}

public class ApiSingleResult
{
    public bool Success { get; set; }
    public object? Data { get; set; }
    public string? ContentType { get; set; }
    public int StatusCode { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}
