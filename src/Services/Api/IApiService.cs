/*
 * Contract for calling external HTTP APIs: either a paged run driven by a profile and endpoint
 * definition, or a single request by URL and method.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Api;

public interface IApiService
{
    Task<ApiResult> ExecutePaginatedRequestAsync(ProfileConnectionConfig profile, EndpointDto endpoint, int? limitDataCount = null, bool forceRefresh = false, CancellationToken cancellationToken = default, string? preRequestToken = null);
    Task<ApiSingleResult> ExecuteRequestAsync(string url, string method, Dictionary<string, string>? headers = null, string? body = null, CancellationToken cancellationToken = default);
}
