/*
 * Builds API cube requests with Cube, posts them to the process endpoint through Process against
 * the loopback server, and checks the JSON answer. The tests vary only the endpoint and
 * global-settings fragments, keeping the same selected fields, to cover pagination styles,
 * credential placements, a pre-request sign-in and HTTP failures. BatchTests and
 * DistinctFilterValuesTests also call Cube, so its output shape is shared with them.
 */
using MeasureApi.Tests.Api;

namespace MeasureApi.Tests.Http;

/// <summary>
/// API cubes processed through /api/cubeprocessor/process against the loopback server.
/// </summary>
[Collection("MeasureApi")]
public class ApiCubeTests : IClassFixture<LoopbackApi>
{
    /// <summary>
    /// Endpoint fragment for /secure. ServerErrors_GiveTheFailureText shows this path answers 401
    /// when no authentication is set, so any data from it proves the configured credential reached
    /// the server.
    /// </summary>
    private const string Page = "\"urlPath\":\"/secure\",\"dataExtractionPath\":\"data.items\"";
    private readonly MeasureApiFactory _api;
    private readonly LoopbackApi _server;

    /// <summary>
    /// xUnit supplies both fixtures, and the loopback server is shared by every test in this class.
    /// </summary>
    public ApiCubeTests(MeasureApiFactory api, LoopbackApi server) => (_api, _server) = (api, server);

    /// <summary>
    /// An API cube with id, the nested info.city and tags selected.
    /// </summary>
    internal static string Cube(string baseUrl, string endpoint, string global = "\"method\":\"GET\"", string profile = "p1",
        string extra = "\"options\":{\"forceRefresh\":true}") => $$"""
        {"cube":{"id":7,"name":"api","generalBusinessIntegratorEndpoint":{{{endpoint}}},
          "generalBusinessIntegratorCubeFields":[{"name":"id","isSelected":true,"fieldValueType":"Number"},{"name":"info.city","isSelected":true},{"name":"tags","isSelected":true}]},
         "profile":{"id":"{{profile}}","connectionType":"API","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"{{baseUrl}}",{{global}} } } },
         {{extra}} }
        """;

    /// <summary>
    /// Returns only the parsed body and drops the status, so failures are read from success and
    /// error. The endpoint fragment goes inside the braces of generalBusinessIntegratorEndpoint,
    /// global goes after baseUrl in globalApiSettings, and extra becomes a top-level member. Each
    /// fragment must therefore be bare JSON members without outer braces.
    /// </summary>
    private async Task<System.Text.Json.JsonElement> Process(string endpoint, string global = "\"method\":\"GET\"", string profile = "p1",
        string extra = "\"options\":{\"forceRefresh\":true}") =>
        (await _api.PostAsync("/api/cubeprocessor/process", Cube(_server.BaseUrl, endpoint, global, profile, extra))).Body;

    /// <summary>
    /// Every pagination style, and the unpaginated /open?bare=1, must give the same five rows in
    /// the same order. This shows that the pages are concatenated with no row lost or repeated.
    /// </summary>
    [Theory]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"PageNumber\",\"paramName\":\"page\",\"pageSize\":2}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"OffsetLimit\",\"offsetParamName\":\"offset\",\"limitParamName\":\"limit\",\"limitValue\":2}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"Cursor\",\"cursorParamName\":\"cursor\",\"nextCursorPath\":\"next\"}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"LinkInBody\",\"nextLinkPath\":\"nextLink\"}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"LinkInHeader\"}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"DateRange\",\"startDateParamName\":\"from\",\"endDateParamName\":\"to\",\"initialDate\":\"2024-01-01\",\"endDate\":\"2024-05-31\"}")]
    [InlineData("\"urlPath\":\"/open?bare=1\"")]
    public async Task Pages_AreJoined_WithNestedValuesUnderTheirFields(string endpoint)
    {
        var body = await Process(endpoint);

        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        // Dotted field names become underscored keys, so info.city becomes info_city, and rows
        // without that path get null. The raw-text comparison also pins tags to the exact digits
        // 9007199254740993, one above 2^53, which a double would round.
        Assert.Equal("""[{"id":1,"info_city":["Rio"],"tags":null},{"id":2,"info_city":null,"tags":9007199254740993},{"id":3,"info_city":null,"tags":null},"""
            + """{"id":4,"info_city":null,"tags":null},{"id":5,"info_city":null,"tags":"x"}]""", body.GetProperty("data").GetRawText());
    }

    /// <summary>
    /// The last two cases POST a form body with the key placed in it, once with an explicit
    /// Content-Type header that includes a charset.
    /// </summary>
    [Theory]
    [InlineData("\"authentication\":{\"type\":\"Basic\",\"username\":\"u\",\"password\":\"p\"}")]
    [InlineData("\"authentication\":{\"type\":\"Bearer\",\"token\":\"tok-1\"}")]
    [InlineData("\"authentication\":{\"type\":\"OAuth2\",\"authenticatedResponse\":{\"accessToken\":\"tok-1\"}}")]
    [InlineData("\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"X-Api-Key\",\"placement\":\"Header\"}")]
    [InlineData("\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Query\"}")]
    [InlineData("\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Cookie\"}")]
    [InlineData("\"method\":\"POST\",\"bodyFormat\":\"Form\",\"body\":\"kind=all\",\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Body\"}")]
    [InlineData("\"method\":\"POST\",\"bodyFormat\":\"Form\",\"body\":\"kind=all\",\"headers\":{\"Content-Type\":\"application/x-www-form-urlencoded; charset=utf-8\"},\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Body\"}")]
    public async Task Credentials_AreSentWhereConfigured(string global)
    {
        var body = await Process(Page, global);

        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        Assert.Equal(2, body.GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task PreRequest_SignsInFirst_AndItsTokenIsNotPartOfTheCacheKey()
    {
        // The token is read from auth.token in the login response body and sent in the
        // Authorization header after the Bearer prefix.
        var global = $$"""
            "authentication":{"type":"PreRequest","preRequestUrl":"{{_server.BaseUrl}}/login","tokenExtraction":{"source":"Body","path":"auth.token"},
             "tokenPlacement":{"target":"Header","paramName":"Authorization","prefix":"Bearer "} }
            """;

        // The first call has no forceRefresh and uses profile pre, which no other test here uses.
        // The second call adds a different preRequestToken and drops options, yet must be served
        // from cache, so the token cannot be part of the cache key.
        var first = await Process(Page, global, "pre", "\"options\":{}");
        var second = await Process(Page, global, "pre", "\"preRequestToken\":\"outro-token\"");

        Assert.Equal(2, first.GetProperty("data").GetArrayLength());
        Assert.True(second.GetProperty("fromCache").GetBoolean(), second.ToString());
    }

    [Fact]
    public async Task PreRequest_TokenTakenFromAResponseHeader()
    {
        // Same sign-in as the previous test, except that the token comes from the X-Token header
        // of the login response. It uses its own profile id.
        var global = $$"""
            "authentication":{"type":"PreRequest","preRequestUrl":"{{_server.BaseUrl}}/login","tokenExtraction":{"source":"Header","path":"X-Token"},
             "tokenPlacement":{"target":"Header","paramName":"Authorization","prefix":"Bearer "} }
            """;

        var body = await Process(Page, global, "pre-header");

        Assert.Equal(2, body.GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task ServerErrors_GiveTheFailureText()
    {
        // /fail answers 500, and its body is quoted after the status in the error text. Page with
        // the default GET settings and no authentication is refused with 401.
        var failed = await Process("\"urlPath\":\"/fail\"");
        var refused = await Process(Page);

        Assert.Equal("HTTP error 500: {\"error\":\"falha interna\"}", failed.GetProperty("error").GetString());
        Assert.StartsWith("HTTP error 401", refused.GetProperty("error").GetString());
    }
}
