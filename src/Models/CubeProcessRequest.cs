/*
 * Turns incoming JSON describing a cube-processing request into objects: the cube with its fields,
 * custom variables, API endpoint and sheet, plus the connection profile and its database or API
 * settings. Most properties carry both System.Text.Json and Newtonsoft attributes, so either
 * serializer maps the same camel-case names and reads enums as their name strings. Logic is
 * limited to two places. CubeFieldDto picks a field's effective formula and decides from it
 * whether the field is calculated. DbConnectionSettings keeps the aliases databaseName and
 * database filled from each other.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

/// <summary>
/// Cube and Profile are declared non-nullable but start as null, since null! only quiets the
/// compiler; they hold a value only if the JSON supplied one, and every other member may be absent.
/// </summary>
public class CubeProcessRequest
{
    public CubeDto Cube { get; set; } = null!;
    public ProfileConnectionConfig Profile { get; set; } = null!;
    public List<FilterCubeValue>? FilteringData { get; set; }
    public EWeekStartDay? WeekStartDay { get; set; }
    public ProcessingOptions? Options { get; set; }
    public ApiConfig? ApiConfig { get; set; }
    public Dictionary<string, RelationshipCubeWithProfile>? CubesWithRelationship { get; set; }
    public string? PreRequestToken { get; set; }
}

/// <summary>
/// Name is non-nullable by declaration but stays null until set; the field, custom-variable,
/// endpoint and sheet members are all optional, so readers must null-check them.
/// </summary>
public class CubeDto
{
    public int? Id { get; set; }
    public string Name { get; set; } = null!;
    public int? Type { get; set; }
    public string? Query { get; set; }
    public List<CubeFieldDto>? GeneralBusinessIntegratorCubeFields { get; set; }
    public List<CustomVariableDto>? GeneralBusinessConnectorConfigCustomVariables { get; set; }
    public EndpointDto? GeneralBusinessIntegratorEndpoint { get; set; }
    public CubeSheetDto? GeneralBusinessIntegratorCubeSheet { get; set; }
    public string? ConnectionProfileId { get; set; }
}

public class CubeFieldDto
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public bool IsSelected { get; set; }

    /// <summary>
    /// Each enum property carries attributes for both serializers, so both use the same camel-case
    /// name and write the enum as its member name rather than a number; dropping one pair changes
    /// the wire format for that serializer only.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("fieldValueType")]
    [JsonPropertyName("fieldValueType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public FieldValueType? FieldValueType { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("fieldCommonType")]
    [JsonPropertyName("fieldCommonType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public FieldCommonType? FieldCommonType { get; set; }

    [Newtonsoft.Json.JsonProperty("formula")]
    [JsonPropertyName("formula")]
    public string? Formula { get; set; }
    /// <summary>
    /// TransformationFormula and ApiFieldFormula have no pinned JSON name, so their wire names
    /// follow each serializer's own naming settings.
    /// </summary>
    public string? TransformationFormula { get; set; }
    public string? ApiFieldFormula { get; set; }
    public RelationshipFieldDto? RelationshipField { get; set; }

    [Newtonsoft.Json.JsonProperty("outgoingRelationships")]
    [JsonPropertyName("outgoingRelationships")]
    public List<OutgoingRelationshipDto>? OutgoingRelationships { get; set; }

    /// <summary>
    /// Get the effective formula, checking multiple sources
    /// </summary>
    public string? GetEffectiveFormula()
    {
        // Check Formula (priority), then TransformationFormula, then ApiFieldFormula
        if (!string.IsNullOrWhiteSpace(Formula))
            return Formula;
        // Whitespace-only values count as empty: with Formula "  " and TransformationFormula
        // "a+b", the first check fails and "a+b" is returned.
        if (!string.IsNullOrWhiteSpace(TransformationFormula))
            return TransformationFormula;
        if (!string.IsNullOrWhiteSpace(ApiFieldFormula))
            return ApiFieldFormula;
        // Null only when all three sources are null, empty or whitespace.
        return null;
    }

    /// <summary>
    /// Check if this field is a calculated field at runtime
    /// </summary>
    public bool IsCalculatedField()
    {
        // A field counts as calculated either by its declared type or by any non-blank formula, so
        // a field of another type that carries only ApiFieldFormula "x*2" still counts.
        return FieldCommonType == Models.FieldCommonType.CalculatedField ||
               !string.IsNullOrWhiteSpace(GetEffectiveFormula());
    }
}

/// <summary>
/// Points from a field to a field of another cube by cube id and field id; either may be null.
/// </summary>
public class OutgoingRelationshipDto
{
    [Newtonsoft.Json.JsonProperty("targetCubeId")]
    [JsonPropertyName("targetCubeId")]
    public int? TargetCubeId { get; set; }

    [Newtonsoft.Json.JsonProperty("targetFieldId")]
    [JsonPropertyName("targetFieldId")]
    public string? TargetFieldId { get; set; }
}

public class RelationshipFieldDto
{
    public int? RelatedCubeId { get; set; }
    public string? RelatedCubeFieldName { get; set; }
    public string? JoinFieldName { get; set; }
}

public class CustomVariableDto
{
    public int? Id { get; set; }
    public string Name { get; set; } = null!;
    public string? DataFieldName { get; set; }
    public string? GroupFieldName { get; set; }
    public string? ValueFieldName { get; set; }
    public int? AggregationType { get; set; }
    public List<FilterDto>? Filters { get; set; }
}

public class FilterDto
{
    public string? FilterType { get; set; }
    public List<FilterItemDto>? FilterItems { get; set; }
}

public class FilterItemDto
{
    public string? ValueFieldName { get; set; }
    
    /// <summary>
    /// Value is bound to the JSON name valueFixedString and typed object, so its runtime type
    /// depends on the serializer: System.Text.Json yields a JsonElement, while Newtonsoft yields a
    /// primitive or a JToken.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("valueFixedString")]
    [JsonPropertyName("valueFixedString")]
    public object? Value { get; set; }
    /// <summary>
    /// When the JSON omits the comparison, the initializer leaves it at Equal.
    /// </summary>
    public ComparisonType ComparisonType { get; set; } = ComparisonType.Equal;
}

/// <summary>
/// Describes one HTTP endpoint: address parts, method, the path to the rows in the response,
/// payload, pagination and a per-minute request cap; every member is optional.
/// </summary>
public class EndpointDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [Newtonsoft.Json.JsonProperty("description")]
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [Newtonsoft.Json.JsonProperty("baseUrl")]
    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    [Newtonsoft.Json.JsonProperty("urlPath")]
    [JsonPropertyName("urlPath")]
    public string? UrlPath { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("method")]
    [JsonPropertyName("method")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ApiHttpMethod? Method { get; set; }

    [Newtonsoft.Json.JsonProperty("dataExtractionPath")]
    [JsonPropertyName("dataExtractionPath")]
    public string? DataExtractionPath { get; set; }

    [Newtonsoft.Json.JsonProperty("payloadSettings")]
    [JsonPropertyName("payloadSettings")]
    public EndpointPayloadSettingsDto? PayloadSettings { get; set; }

    [Newtonsoft.Json.JsonProperty("paginationSettings")]
    [JsonPropertyName("paginationSettings")]
    public PaginationSettingsDto? PaginationSettings { get; set; }

    [Newtonsoft.Json.JsonProperty("maxRequestsPerMinute")]
    [JsonPropertyName("maxRequestsPerMinute")]
    public int? MaxRequestsPerMinute { get; set; }
}

public class EndpointPayloadSettingsDto
{
    /// <summary>
    /// Headers and Params use a custom list converter for each serializer, so the two converters
    /// must be changed together to keep the same wire shape.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("headers")]
    [JsonPropertyName("headers")]
    [Newtonsoft.Json.JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Headers { get; set; }

    [Newtonsoft.Json.JsonProperty("params")]
    [JsonPropertyName("params")]
    [Newtonsoft.Json.JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Params { get; set; }

    [Newtonsoft.Json.JsonProperty("body")]
    [JsonPropertyName("body")]
    public string? Body { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("bodyFormat")]
    [JsonPropertyName("bodyFormat")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public BodyFormat? BodyFormat { get; set; }
}

/// <summary>
/// Key and Value default to empty strings rather than null.
/// </summary>
public class KeyValueDto
{
    [Newtonsoft.Json.JsonProperty("key")]
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [Newtonsoft.Json.JsonProperty("value")]
    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}

/// <summary>
/// Holds the settings of several pagination styles side by side, all optional; nothing here ties a
/// setting to Type, so the code that reads this object decides which settings apply. Dates stay as
/// strings and are not parsed here.
/// </summary>
public class PaginationSettingsDto
{
    [Newtonsoft.Json.JsonProperty("type")]
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public PaginationType? Type { get; set; }

    [Newtonsoft.Json.JsonProperty("paramName")]
    [JsonPropertyName("paramName")]
    public string? ParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("initialPage")]
    [JsonPropertyName("initialPage")]
    public int? InitialPage { get; set; }

    [Newtonsoft.Json.JsonProperty("pageSizeParamName")]
    [JsonPropertyName("pageSizeParamName")]
    public string? PageSizeParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("pageSize")]
    [JsonPropertyName("pageSize")]
    public int? PageSize { get; set; }

    [Newtonsoft.Json.JsonProperty("offsetParamName")]
    [JsonPropertyName("offsetParamName")]
    public string? OffsetParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("limitParamName")]
    [JsonPropertyName("limitParamName")]
    public string? LimitParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("initialOffset")]
    [JsonPropertyName("initialOffset")]
    public int? InitialOffset { get; set; }

    [Newtonsoft.Json.JsonProperty("limitValue")]
    [JsonPropertyName("limitValue")]
    public int? LimitValue { get; set; }

    [Newtonsoft.Json.JsonProperty("cursorParamName")]
    [JsonPropertyName("cursorParamName")]
    public string? CursorParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("initialCursor")]
    [JsonPropertyName("initialCursor")]
    public string? InitialCursor { get; set; }

    [Newtonsoft.Json.JsonProperty("nextCursorPath")]
    [JsonPropertyName("nextCursorPath")]
    public string? NextCursorPath { get; set; }

    [Newtonsoft.Json.JsonProperty("nextLinkPath")]
    [JsonPropertyName("nextLinkPath")]
    public string? NextLinkPath { get; set; }

    [Newtonsoft.Json.JsonProperty("rel")]
    [JsonPropertyName("rel")]
    public string? Rel { get; set; }

    [Newtonsoft.Json.JsonProperty("startDateParamName")]
    [JsonPropertyName("startDateParamName")]
    public string? StartDateParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("endDateParamName")]
    [JsonPropertyName("endDateParamName")]
    public string? EndDateParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("initialDate")]
    [JsonPropertyName("initialDate")]
    public string? InitialDate { get; set; }

    [Newtonsoft.Json.JsonProperty("endDate")]
    [JsonPropertyName("endDate")]
    public string? EndDate { get; set; }

    [Newtonsoft.Json.JsonProperty("dateFormat")]
    [JsonPropertyName("dateFormat")]
    public string? DateFormat { get; set; }

    [Newtonsoft.Json.JsonProperty("datePeriod")]
    [JsonPropertyName("datePeriod")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public PaginationDatePeriod? DatePeriod { get; set; }

    [Newtonsoft.Json.JsonProperty("location")]
    [JsonPropertyName("location")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public PaginationLocation? Location { get; set; }
}

public class CubeSheetDto
{
    public string? SheetId { get; set; }
    public string? TabName { get; set; }
    public string? StartCell { get; set; }
}

/// <summary>
/// Carries one settings object per connection kind; nothing here requires that only the one
/// matching ConnectionType is filled.
/// </summary>
public class ProfileConnectionConfig
{
    public string? Id { get; set; }
    public string? Name { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("connectionType")]
    [JsonPropertyName("connectionType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ConnectionType? ConnectionType { get; set; }

    public DbConnectionSettings? DbConnectionSettings { get; set; }
    public ApiConnectionSettings? ApiConnectionSettings { get; set; }
    public LocalFileConnectionSettings? LocalFileConnectionSettings { get; set; }
}

/// <summary>
/// The two backing fields let databaseName and database act as aliases, so either JSON name
/// supplies the database name.
/// </summary>
public class DbConnectionSettings
{
    private string? _databaseName;
    private string? _database;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("databaseType")]
    [JsonPropertyName("databaseType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public DatabaseType? DatabaseType { get; set; }

    [Newtonsoft.Json.JsonProperty("host")]
    [JsonPropertyName("host")]
    public string? Host { get; set; }

    /// <summary>
    /// Only the Newtonsoft name is pinned here; under System.Text.Json the wire name follows that
    /// serializer's naming settings.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("port")]
    public int? Port { get; set; }

    [Newtonsoft.Json.JsonProperty("databaseName")]
    [JsonPropertyName("databaseName")]
    public string? DatabaseName
    {
        get => _databaseName ?? _database;
        set
        {
            // Setting one name also fills the other while the other is still null. Trace: JSON
            // with only "database":"sales" sets _database, finds _databaseName null and copies, so
            // both getters return "sales". If databaseName "a" and database "b" are both given,
            // each keeps its own value whichever is set first, because the copy only fills nulls.
            _databaseName = value;
            if (value != null && _database == null)
            {
                _database = value;
            }
        }
    }

    [Newtonsoft.Json.JsonProperty("database")]
    [JsonPropertyName("database")]
    public string? Database
    {
        get => _database ?? _databaseName;
        set
        {
            _database = value;
            if (value != null && _databaseName == null)
            {
                _databaseName = value;
            }
        }
    }

    [Newtonsoft.Json.JsonProperty("username")]
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [Newtonsoft.Json.JsonProperty("password")]
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [Newtonsoft.Json.JsonProperty("connectionString")]
    [JsonPropertyName("connectionString")]
    public string? ConnectionString { get; set; }

    [Newtonsoft.Json.JsonProperty("encrypt")]
    [JsonPropertyName("encrypt")]
    public bool? Encrypt { get; set; }

    /// <summary>
    /// DatabaseName already falls back to the alias, so this returns _databaseName when set and
    /// otherwise _database; the trailing ?? Database only runs when both are null and yields null
    /// as well.
    /// </summary>
    public string? GetDatabaseName() => DatabaseName ?? Database;
}

/// <summary>
/// Pairs one endpoint with global API settings for an API connection.
/// </summary>
public class ApiConnectionSettings
{
    [Newtonsoft.Json.JsonProperty("endpoint")]
    [JsonPropertyName("endpoint")]
    public EndpointDto? Endpoint { get; set; }

    [Newtonsoft.Json.JsonProperty("globalApiSettings")]
    [JsonPropertyName("globalApiSettings")]
    public GlobalApiSettingsDto? GlobalApiSettings { get; set; }
}
