using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.RateLimiting;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.Api;

/// <summary>
/// A fonte API pelos registros do Program.cs, contra o servidor de loopback, com pedidos no JSON
/// que o cliente desktop envia a /api/cubeprocessor/process.
/// </summary>
public class ApiSourceTests : IClassFixture<LoopbackApi>
{
    private const string Page = "\"urlPath\":\"/secure\",\"dataExtractionPath\":\"data.items\"";
    private readonly LoopbackApi _api;
    private readonly IServiceProvider _services = new ServiceCollection()
        .AddLogging()
        .AddMemoryCache()
        .AddSingleton<ICacheService, CacheService>()
        .AddSingleton<IRateLimiter, RateLimiterService>()
        .AddTransient<IDataFetcher, ApiDataFetcher>()
        .AddTransient<IDataFetcherFactory, DataFetcherFactory>()
        .AddTransient<IApiService, ApiService>()
        .AddSingleton<IPreRequestAuthService, PreRequestAuthService>()
        .AddHttpClient("ApiClient").Services
        .BuildServiceProvider();

    public ApiSourceTests(LoopbackApi api) => _api = api;

    private CubeProcessRequest Request(string endpoint, string global = "\"method\":\"GET\"") =>
        JsonSerializer.Deserialize<CubeProcessRequest>($$"""
            {"cube":{"id":7,"name":"api","generalBusinessIntegratorEndpoint":{{{endpoint}}} },
             "profile":{"id":"p1","connectionType":"API","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"{{_api.BaseUrl}}",{{global}} } } },
             "options":{"forceRefresh":false} }
            """, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    private Task<DataFetchResult> Fetch(CubeProcessRequest request) =>
        _services.GetRequiredService<IDataFetcherFactory>().GetFetcher(ConnectionType.API)!.FetchAsync(request);

    [Theory]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"PageNumber\",\"paramName\":\"page\",\"pageSize\":2}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"OffsetLimit\",\"offsetParamName\":\"offset\",\"limitParamName\":\"limit\",\"limitValue\":2}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"Cursor\",\"cursorParamName\":\"cursor\",\"nextCursorPath\":\"next\"}")]
    [InlineData("\"urlPath\":\"/open\",\"dataExtractionPath\":\"data.items\",\"paginationSettings\":{\"type\":\"LinkInBody\",\"nextLinkPath\":\"nextLink\"}")]
    [InlineData("\"urlPath\":\"/open?bare=1\"")]
    public async Task Pages_AreJoined_WithFieldsInFirstSeenOrder_AndPlainNestedValues(string endpoint)
    {
        var result = await Fetch(Request(endpoint));

        Assert.True(result.Success, result.Error);
        Assert.Equal(new[] { "id", "info", "tags" }, result.Fields);
        Assert.Equal("""[[1.0,{"city":"Rio"},null],[2.0,null,null],[3.0,null,null],[4.0,null,null],[5.0,null,["x"]]]""",
            Newtonsoft.Json.JsonConvert.SerializeObject(result.Rows));
    }

    [Theory]
    [InlineData("\"authentication\":{\"type\":\"Basic\",\"username\":\"u\",\"password\":\"p\"}")]
    [InlineData("\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"X-Api-Key\",\"placement\":\"Header\"}")]
    [InlineData("\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Query\"}")]
    [InlineData("\"method\":\"POST\",\"bodyFormat\":\"Form\",\"body\":\"kind=all\",\"authentication\":{\"type\":\"ApiKey\",\"apiKey\":\"k1\",\"paramName\":\"api_key\",\"placement\":\"Body\"}")]
    public async Task Credentials_AreSentWhereConfigured(string global)
    {
        var result = await Fetch(Request(Page, global));

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.Rows.Count);
    }

    [Fact]
    public async Task PreRequest_TokenFromTheSignInBody_GoesInAHeader_AndIsNotPartOfTheCacheKey()
    {
        var request = Request(Page, $$"""
            "authentication":{"type":"PreRequest","preRequestUrl":"{{_api.BaseUrl}}/login","tokenExtraction":{"source":"Body","path":"auth.token"},
             "tokenPlacement":{"target":"Header","paramName":"Authorization","prefix":"Bearer "} }
            """);
        // Como o CubeProcessorService faz antes de buscar os dados.
        var signIn = await _services.GetRequiredService<IPreRequestAuthService>()
            .ExecutePreRequestAsync(request.Profile.Id!, request.Profile.ApiConnectionSettings!.GlobalApiSettings!.Authentication!);
        request.PreRequestToken = signIn.Token;

        var first = await Fetch(request);
        request.PreRequestToken = "outro-token";
        var second = await Fetch(request);

        Assert.Equal(2, first.Rows.Count);
        Assert.True(second.FromCache);
    }

    [Fact]
    public async Task ServerErrors_GiveTheFailureText()
    {
        var failed = await Fetch(Request("\"urlPath\":\"/fail\""));
        var refused = await Fetch(Request(Page));

        Assert.Equal("HTTP error 500: {\"error\":\"falha interna\"}", failed.Error);
        Assert.StartsWith("HTTP error 401", refused.Error);
    }
}
