/*
 * Request and response DTOs for listing a field's distinct values as value/label pairs for
 * filters. A request carries a cube, a connection profile, an optional database path and a Google
 * Sheets credential, with property names set for both serializers.
 */
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

/// <summary>
/// Requisição de valores distintos de um campo para filtros
/// </summary>
public class GetDistinctFilterValuesRequest
{
    [Newtonsoft.Json.JsonProperty("cube")]
    [JsonPropertyName("cube")]
    public CubeDto? Cube { get; set; }

    [Newtonsoft.Json.JsonProperty("profile")]
    [JsonPropertyName("profile")]
    public ProfileConnectionConfig? Profile { get; set; }

    /// <summary>
    /// ValueField and LabelField are separate, so a filter can show one field's text while keeping
    /// another field's value.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("valueField")]
    [JsonPropertyName("valueField")]
    public string? ValueField { get; set; }

    [Newtonsoft.Json.JsonProperty("labelField")]
    [JsonPropertyName("labelField")]
    public string? LabelField { get; set; }

    [Newtonsoft.Json.JsonProperty("dbPath")]
    [JsonPropertyName("dbPath")]
    public string? DbPath { get; set; }

    [Newtonsoft.Json.JsonProperty("googleSheetsCredential")]
    [JsonPropertyName("googleSheetsCredential")]
    public GoogleSheetsCredentialDto? GoogleSheetsCredential { get; set; }
}

/// <summary>
/// Valores distintos de um campo para filtros
/// </summary>
public class GetDistinctFilterValuesResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Nullable with no default, so a failed response can leave it null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("data")]
    [JsonPropertyName("data")]
    public List<DistinctFilterValue>? Data { get; set; }

    [Newtonsoft.Json.JsonProperty("executionTimeMs")]
    [JsonPropertyName("executionTimeMs")]
    public double ExecutionTimeMs { get; set; }
}

/// <summary>
/// Par valor/rótulo distinto
/// </summary>
public class DistinctFilterValue
{
    /// <summary>
    /// The object? type lets Value hold any JSON value, while Label is always text and defaults to
    /// empty.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("value")]
    [JsonPropertyName("value")]
    public object? Value { get; set; }

    [Newtonsoft.Json.JsonProperty("label")]
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;
}
