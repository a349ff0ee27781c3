/*
 * DTOs for a REST API connection: global request defaults, authentication settings, and a
 * pre-request flow that obtains a token, says where to find it in the response and where to send
 * it afterwards. Every property carries both Newtonsoft.Json and System.Text.Json attributes with
 * the same camelCase name, so either serializer reads and writes the same JSON. Enums travel as
 * their names rather than numbers under both libraries. All properties are nullable, so a field
 * absent from the JSON stays null.
 */
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

/// <summary>
/// Configurações globais de uma conexão com API REST
/// </summary>
public class GlobalApiSettingsDto
{
    /// <summary>
    /// ApiDataFetcher's cache key falls back to this value when the cube endpoint has no BaseUrl of
    /// its own.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("baseUrl")]
    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Both enum converters are needed because each library honours only its own attribute.
    /// Dropping one makes that serializer write numbers and fail on names.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("method")]
    [JsonPropertyName("method")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ApiHttpMethod? Method { get; set; }

    /// <summary>
    /// Both serializers send header lists through a custom converter pair instead of plain array
    /// handling. Headers are left out of ApiDataFetcher's cache key.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("headers")]
    [JsonPropertyName("headers")]
    [Newtonsoft.Json.JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Headers { get; set; }

    /// <summary>
    /// These are part of ApiDataFetcher's cache key, so changing query parameters selects a
    /// different cached result.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("queryParams")]
    [JsonPropertyName("queryParams")]
    [Newtonsoft.Json.JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? QueryParams { get; set; }

    /// <summary>
    /// ApiDataFetcher's cache key uses this body only when the endpoint's payload settings have no
    /// body.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("body")]
    [JsonPropertyName("body")]
    public string? Body { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("bodyFormat")]
    [JsonPropertyName("bodyFormat")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public BodyFormat? BodyFormat { get; set; }

    /// <summary>
    /// Authentication is not part of ApiDataFetcher's cache key. Changing credentials on the same
    /// profile and endpoint can still return a cached result until its TTL runs out.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("authentication")]
    [JsonPropertyName("authentication")]
    public AuthenticationConfigDto? Authentication { get; set; }

    [Newtonsoft.Json.JsonProperty("maxRequestsPerMinute")]
    [JsonPropertyName("maxRequestsPerMinute")]
    public int? MaxRequestsPerMinute { get; set; }
}

/// <summary>
/// Configuração de autenticação de uma API
/// </summary>
public class AuthenticationConfigDto
{
    /// <summary>
    /// Type selects which of the credential fields below apply.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("type")]
    [JsonPropertyName("type")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public AuthenticationType? Type { get; set; }

    [Newtonsoft.Json.JsonProperty("username")]
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [Newtonsoft.Json.JsonProperty("password")]
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [Newtonsoft.Json.JsonProperty("token")]
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [Newtonsoft.Json.JsonProperty("apiKey")]
    [JsonPropertyName("apiKey")]
    public string? ApiKey { get; set; }

    /// <summary>
    /// Used with ApiKey and Placement. TokenPlacementDto has its own ParamName for the pre-request
    /// token.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("paramName")]
    [JsonPropertyName("paramName")]
    public string? ParamName { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("placement")]
    [JsonPropertyName("placement")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ApiKeyPlacement? Placement { get; set; }

    /// <summary>
    /// Holds an access token that was already obtained, as opposed to one fetched through the
    /// pre-request fields below.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("authenticatedResponse")]
    [JsonPropertyName("authenticatedResponse")]
    public AuthenticatedResponseDto? AuthenticatedResponse { get; set; }

    [Newtonsoft.Json.JsonProperty("preRequestUrl")]
    [JsonPropertyName("preRequestUrl")]
    public string? PreRequestUrl { get; set; }

    /// <summary>
    /// This is a plain string, unlike the ApiHttpMethod enum on GlobalApiSettingsDto, so no enum
    /// conversion applies and any text deserializes.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("preRequestMethod")]
    [JsonPropertyName("preRequestMethod")]
    public string? PreRequestMethod { get; set; }

    [Newtonsoft.Json.JsonProperty("preRequestHeaders")]
    [JsonPropertyName("preRequestHeaders")]
    [Newtonsoft.Json.JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? PreRequestHeaders { get; set; }

    [Newtonsoft.Json.JsonProperty("preRequestBody")]
    [JsonPropertyName("preRequestBody")]
    public string? PreRequestBody { get; set; }

    /// <summary>
    /// Also a plain string, rather than the BodyFormat enum used for the main request body.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("preRequestBodyFormat")]
    [JsonPropertyName("preRequestBodyFormat")]
    public string? PreRequestBodyFormat { get; set; }

    /// <summary>
    /// Pairs with TokenPlacement: extraction says where the token sits in the pre-request response,
    /// and placement says where it goes on later requests.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tokenExtraction")]
    [JsonPropertyName("tokenExtraction")]
    public TokenExtractionConfigDto? TokenExtraction { get; set; }

    [Newtonsoft.Json.JsonProperty("tokenPlacement")]
    [JsonPropertyName("tokenPlacement")]
    public TokenPlacementDto? TokenPlacement { get; set; }
}

/// <summary>
/// Resposta de uma autenticação OAuth2 já obtida
/// </summary>
public class AuthenticatedResponseDto
{
    [Newtonsoft.Json.JsonProperty("accessToken")]
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }
}

/// <summary>
/// Onde o token do pre-request é enviado nas requisições seguintes
/// </summary>
public class TokenPlacementDto
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("target")]
    [JsonPropertyName("target")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public PreRequestTokenTarget? Target { get; set; }

    [Newtonsoft.Json.JsonProperty("paramName")]
    [JsonPropertyName("paramName")]
    public string? ParamName { get; set; }

    [Newtonsoft.Json.JsonProperty("prefix")]
    [JsonPropertyName("prefix")]
    public string? Prefix { get; set; }
}

/// <summary>
/// De onde o token é extraído na resposta do pre-request
/// </summary>
public class TokenExtractionConfigDto
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("source")]
    [JsonPropertyName("source")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public PreRequestTokenSource? Source { get; set; }

    /// <summary>
    /// The path is kept as text, and these DTOs do not interpret its syntax.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("path")]
    [JsonPropertyName("path")]
    public string? Path { get; set; }
}
