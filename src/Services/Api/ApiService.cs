/*
 * Runs configured REST calls and gathers every page of results into one list of dictionaries.
 * ExecutePaginatedRequestAsync loops over pages: it waits on the rate limiter, rebuilds the
 * request from profile and endpoint settings through BuildRequestConfig, lets ApplyPagination add
 * page, offset, cursor or date-window values, sends it through ExecuteRequestAsync, flattens the
 * reply with ExtractArrayFromResponse, then advances its pagination state by type. Local variables
 * in the loop carry that state between rounds. A fresh PaginationState each round passes it into
 * ApplyPagination and brings the next date-window start back out. Path lookup, JSON conversion,
 * link resolution and Link-header parsing are helpers these steps share.
 */
using MeasureApi.Models;
using MeasureApi.Services.RateLimiting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MeasureApi.Services.Api;

/// <summary>
/// API service for REST API operations with pagination support
/// </summary>
public class ApiService : IApiService
{
    private readonly ILogger<ApiService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Called once per page with the profile id as key and the per-minute cap; how slots are
    /// counted is up to the limiter.
    /// </summary>
    private readonly IRateLimiter _rateLimiter;
    /// <summary>
    /// Passed to every Deserialize call here, while the Serialize calls use the defaults.
    /// Case-insensitive matching and the camel-case policy affect only typed properties, so
    /// dictionary keys keep the casing found in the JSON.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Takes its dependencies from injection and builds the JSON options once, so every call reuses
    /// the same instance.
    /// </summary>
    public ApiService(
        ILogger<ApiService> logger,
        IHttpClientFactory httpClientFactory,
        IRateLimiter rateLimiter)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _rateLimiter = rateLimiter;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Execute a paginated request to get all data based on profile configuration
    /// </summary>
    public async Task<ApiResult> ExecutePaginatedRequestAsync(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        int? limitDataCount = null,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default,
        string? preRequestToken = null)
    {
        // Accumulates the extracted rows across pages. It is returned only when the loop ends on
        // its own, because the cancellation, HTTP-error and exception paths each return a new
        // result without it.
        var allData = new List<Dictionary<string, object?>>();
        var paginationSettings = endpoint.PaginationSettings;
        // Rate-limit key; profiles without an id all share the "default" key.
        var profileId = profile.Id ?? "default";
        // The endpoint's own cap wins over the profile-wide one. When both are null, or the value
        // is zero or negative, no waiting happens below.
        var maxRequestsPerMinute = endpoint.MaxRequestsPerMinute 
            ?? profile.ApiConnectionSettings?.GlobalApiSettings?.MaxRequestsPerMinute;

        // Cleared by the per-type update at the end of a round; the stop checks for empty or
        // repeated data leave the loop directly with break.
        bool hasMore = true;
        // Start values come from the settings. With no settings at all the page is 1 and the
        // offset 0, though without a pagination type only one request is made.
        int currentPage = paginationSettings?.InitialPage ?? 1;
        int currentOffset = paginationSettings?.InitialOffset ?? 0;
        string? currentCursor = paginationSettings?.InitialCursor;
        // Date-range state: currentStartDate moves forward one window per round, and finalEndDate
        // stays fixed as the inclusive upper bound.
        DateTime? currentStartDate = null;
        DateTime? finalEndDate = null;
        // Set by the link-based types after each response. When present, it replaces the built URL
        // on the next round.
        string? nextLink = null;
        // Serialized rows of the last non-empty page, compared with the next page to catch servers
        // that keep returning the same data.
        string? previousDataJson = null;

        // DateRange pagination - initialize dates
        if (paginationSettings?.Type == PaginationType.DateRange)
        {
            // Parsed here so the first round already has its window; ApplyPagination parses again
            // only when these are still null. A missing or unreadable end date falls back to the
            // current local time, so the range runs up to now.
            currentStartDate = ParseDate(paginationSettings.InitialDate, paginationSettings.DateFormat);
            var endDate = ParseDate(paginationSettings.EndDate, paginationSettings.DateFormat);
            finalEndDate = endDate ?? DateTime.Now;
        }

        // The limit is checked before each request, not while rows are added, so whole pages are
        // always kept. With a limit of 150 and pages of 100, two pages run and 200 rows come back.
        // A limit of zero skips the loop and returns success with no data.
        while (hasMore && (!limitDataCount.HasValue || allData.Count < limitDataCount.Value))
        {
            // Cancellation is checked only between rounds; a request already in flight relies on
            // the token passed into the HTTP call.
            if (cancellationToken.IsCancellationRequested)
            {
                return new ApiResult
                {
                    Success = false,
                    Error = "Operação cancelada"
                };
            }

            // Apply rate limiting
            if (maxRequestsPerMinute.HasValue && maxRequestsPerMinute.Value > 0)
            {
                // This wait sits outside the try block, so anything it throws, such as a
                // cancellation exception from the token, reaches the caller instead of becoming a
                // failed ApiResult.
                await _rateLimiter.WaitForSlotAsync(
                    profileId,
                    maxRequestsPerMinute.Value,
                    cancellationToken);
            }

            // Any exception from building, sending, extracting or updating state ends the whole
            // run with Success false, and the rows gathered on earlier pages are dropped.
            try
            {
                // Build request
                var request = BuildRequestConfig(profile, endpoint, preRequestToken);

                // Apply pagination to request
                var paginationState = new PaginationState
                {
                    CurrentPage = currentPage,
                    CurrentOffset = currentOffset,
                    CurrentCursor = currentCursor,
                    CurrentStartDate = currentStartDate,
                    FinalEndDate = finalEndDate
                };
                // The request is rebuilt from scratch every round, so pagination values are
                // appended to a fresh URL and body instead of piling up from earlier rounds.
                ApplyPagination(paginationSettings, request, paginationState);

                // Update nextLink if needed
                if (!string.IsNullOrEmpty(nextLink))
                {
                    // The link replaces the whole URL, including profile query parameters,
                    // query-placed auth values and anything ApplyPagination appended, so the link
                    // must carry whatever the server needs. Headers and body from this round's
                    // build are still sent.
                    request.Url = nextLink;
                }

                // Only the part before '?' is logged, which keeps query values such as API keys or
                // tokens out of the log.
                _logger.LogDebug(
                    "API Request: {Method} {Url}, Page: {Page}, Offset: {Offset}, Cursor: {Cursor}",
                    request.Method, request.Url?.Split('?')[0], currentPage, currentOffset, currentCursor);

                // Execute request
                var response = await ExecuteRequestAsync(
                    request.Url,
                    request.Method,
                    request.Headers,
                    request.Body,
                    cancellationToken);

                // Transport failures arrive as Success false with status code 0, so they end up
                // here too and read as HTTP error 0 followed by the exception message.
                if (!response.Success || response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    // A parsed body is serialized and cut to its first 200 characters to keep the
                    // message short; with no body, the transport error text is used instead.
                    var errorMessage = response.Data != null
                        ? JsonSerializer.Serialize(response.Data).Substring(0, Math.Min(200, JsonSerializer.Serialize(response.Data).Length))
                        : response.Error ?? "";
                    return new ApiResult
                    {
                        Success = false,
                        Error = $"HTTP error {response.StatusCode}: {errorMessage}",
                        StatusCode = response.StatusCode
                    };
                }

                // Extract data from response
                var responseData = ExtractArrayFromResponse(response.Data, endpoint.DataExtractionPath);

                // Fallback for when the configured path yields nothing. The raw response is tried
                // as a top-level JSON array, then as a list of ready-made dictionaries, then
                // through a serialize-and-deserialize round trip.
                if (responseData == null || responseData.Count == 0)
                {
                    // Try direct extraction
                    if (response.Data is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
                    {
                        // The same conversion with no path, so a top-level JSON array is read
                        // directly even when DataExtractionPath pointed at nothing.
                        var extracted = ExtractArrayFromResponse(jsonElement, null);
                        if (extracted != null)
                        {
                            responseData = extracted;
                        }
                    }
                    else if (response.Data is IEnumerable<object> enumerable)
                    {
                        // Only items that are already Dictionary<string, object> survive; OfType
                        // drops every other item kind.
                        var list = enumerable.OfType<Dictionary<string, object>>().ToList();
                        if (list.Count > 0)
                        {
                            responseData = list;
                        }
                    }
                    else
                    {
                        // Covers any other shape. When the data is not an array of objects, the
                        // deserializer throws and the exception is swallowed, so responseData
                        // keeps its empty list and pagination ends below.
                        try
                        {
                            var serialized = JsonSerializer.Serialize(response.Data);
                            responseData = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(serialized, _jsonOptions);
                        }
                        catch { }
                    }
                }

                // Date-range pagination with an empty window should not stop early;
                // continue by advancing the date window.
                if ((responseData == null || responseData.Count == 0) &&
                    paginationSettings?.Type == PaginationType.DateRange &&
                    paginationSettings.Location == PaginationLocation.Param)
                {
                    // An empty window is normal for date ranges sent as query parameters, such as
                    // a month with no records. The empty list skips the duplicate check, and the
                    // loop moves on to the next window.
                    _logger.LogDebug("Extraction returned empty array for date-range pagination; continuing.");
                    responseData = new List<Dictionary<string, object>>();
                }
                else if (responseData == null || responseData.Count == 0)
                {
                    // For every other type, or a date range placed in a header or body, an empty
                    // page means the data is exhausted.
                    _logger.LogDebug("Extraction returned empty array");
                    hasMore = false;
                    break;
                }

                // Empty date windows are excluded, so two empty windows in a row never look like
                // repeated data.
                if (responseData.Count > 0)
                {
                    // Check if data is duplicate (same as previous page)
                    try
                    {
                        var responseJson = JsonSerializer.Serialize(responseData);
                        // A page that matches the previous one exactly stops the loop before it is
                        // added, so the repeated rows are not stored twice. The first page has
                        // nothing to compare with.
                        if (!string.IsNullOrEmpty(previousDataJson) && previousDataJson == responseJson)
                        {
                            _logger.LogDebug("Extracted data identical to previous - stopping pagination");
                            hasMore = false;
                            break;
                        }
                        // Stored only after a page that did not match, so the next comparison is
                        // against the page just added.
                        previousDataJson = responseJson;
                    }
                    catch { }
                }

                _logger.LogDebug("Extracted {Count} items, accumulated: {Total}", responseData.Count, allData.Count + responseData.Count);
                allData.AddRange(responseData);

                // Update pagination state based on type
                switch (paginationSettings?.Type)
                {
                    case PaginationType.PageNumber:
                        currentPage++;
                        // A full page means more may follow: with PageSize 50, a page of 50 rows
                        // continues and a page of 49 stops. Without PageSize the threshold is 100,
                        // so a server whose pages hold fewer than 100 rows stops after the first
                        // page.
                        hasMore = responseData.Count >= (paginationSettings.PageSize ?? 100);
                        break;

                    case PaginationType.OffsetLimit:
                        // The offset moves by the configured limit, not by the rows received. With
                        // LimitValue 25 the offsets go 0, 25, 50, and a page shorter than 25 rows
                        // ends the loop.
                        currentOffset += paginationSettings.LimitValue ?? 100;
                        hasMore = responseData.Count >= (paginationSettings.LimitValue ?? 100);
                        break;

                    case PaginationType.Cursor:
                        // The cursor is read from the whole response body, not from the extracted
                        // rows. ExtractValueFromPath turns a JSON string into a .NET string; any
                        // value that is not a string becomes null here and stops the loop.
                        string? nextCursor = ExtractValueFromPath(response.Data, paginationSettings.NextCursorPath) as string;
                        // A cursor equal to the one just sent would request the same page forever,
                        // so it stops the loop just as a missing cursor does.
                        if (string.IsNullOrEmpty(nextCursor) || nextCursor == currentCursor)
                        {
                            hasMore = false;
                        }
                        else
                        {
                            currentCursor = nextCursor;
                        }
                        break;

                    case PaginationType.DateRange:
                        // ApplyPagination wrote NextStartDate into this round's state. It stays
                        // null when the start date could not be parsed, and then this request is
                        // the only one in the run.
                        if (paginationState.NextStartDate == null || paginationState.FinalEndDate == null)
                        {
                            hasMore = false;
                        }
                        else
                        {
                            // Stop only when next window starts after finalEndDate.
                            // Do not require nextStart < finalEnd; otherwise a legitimate
                            // first window (start==end) could stop pagination incorrectly.
                            if (paginationState.NextStartDate > paginationState.FinalEndDate)
                            {
                                hasMore = false;
                            }
                            else
                            {
                                // Advances by one whole period from the previous start. With a
                                // monthly period, a start on the 15th moves to the 15th of the
                                // next month, and the window just fetched ended on the 14th, so
                                // windows neither overlap nor skip days.
                                currentStartDate = paginationState.NextStartDate;
                                paginationState.CurrentStartDate = currentStartDate;
                                hasMore = true;
                                // For this type the page counter feeds only the debug log.
                                currentPage++;
                            }
                        }
                        break;

                    case PaginationType.LinkInBody:
                        // The link is read from the full response body and resolved against the
                        // URL just requested. A missing value, or a link to another origin, yields
                        // null and ends the loop.
                        nextLink = ResolveNextLink(
                            ExtractValueFromPath(response.Data, paginationSettings.NextLinkPath) as string,
                            request.Url);
                        hasMore = !string.IsNullOrEmpty(nextLink);
                        break;

                    case PaginationType.LinkInHeader:
                        // For this type NextLinkPath serves as the header name, defaulting to
                        // Link. ExecuteRequestAsync stores header names in lower case, so the
                        // lookup lowercases the name too.
                        var linkHeader = paginationSettings.NextLinkPath ?? "Link";
                        if (response.Headers != null && response.Headers.TryGetValue(linkHeader.ToLower(), out var linkHeaderValue))
                        {
                            // The header can list several relations; only the one named by Rel,
                            // next by default, is followed.
                            var links = ParseLinkHeader(linkHeaderValue);
                            var rel = paginationSettings.Rel ?? "next";
                            if (links.TryGetValue(rel, out var nextLinkFromHeader))
                            {
                                nextLink = ResolveNextLink(nextLinkFromHeader, request.Url);
                                hasMore = !string.IsNullOrEmpty(nextLink);
                            }
                            else
                            {
                                hasMore = false;
                            }
                        }
                        else
                        {
                            hasMore = false;
                        }
                        break;

                    // With no pagination type, or a type that has no update rule here, the first
                    // response is the only one.
                    default:
                        hasMore = false;
                        break;
                }

                paginationState = null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during paginated API request");
                return new ApiResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        // Reached when hasMore turns false or the row limit is met; Data holds the rows in page
        // order.
        return new ApiResult
        {
            Success = true,
            Data = allData
        };
    }

    /// <summary>
    /// Execute a single API request
    /// </summary>
    public async Task<ApiSingleResult> ExecuteRequestAsync(
        string url,
        string method,
        Dictionary<string, string>? headers = null,
        string? body = null,
        CancellationToken cancellationToken = default)
    {
        // Sends one request and does not throw to the caller. Any failure, including a blank
        // method name, an unparsable content type, a network error or cancellation, comes back as
        // Success false with status 0 and the exception message.
        try
        {
            // A named client, so its settings come from whatever is registered under that name
            // with the factory.
            var client = _httpClientFactory.CreateClient("ApiClient");
            
            // The method is upper-cased, so a configured value like Post becomes POST.
            var request = new HttpRequestMessage(new HttpMethod(method.ToUpper()), url);
            // A fixed product token is set as the User-Agent on every request.
            request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("BranoNorTelviRix", "1.0"));

            // Add headers - filter out Content-Type (will be handled by StringContent)
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Skip Content-Type header - it will be set by StringContent
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;
                    
                    // TryAddWithoutValidation skips strict header parsing, so unusual values are
                    // still sent. A header it cannot place among the request headers is left out
                    // without an error.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // Add body for non-GET requests
            if (!string.IsNullOrEmpty(body) && method.ToUpper() != "GET")
            {
                // The Content-Type skipped above is reused for the content; without one, the body
                // goes out as JSON. Parse throws on a malformed value, which lands in the catch
                // below. A body is never attached to a GET, even when one was built.
                var requestContentType = headers?.FirstOrDefault(h => 
                    h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value 
                    ?? "application/json";
                    
                request.Content = new StringContent(body, Encoding.UTF8, MediaTypeHeaderValue.Parse(requestContentType));
            }

            _logger.LogDebug("Executing {Method} {Url}", method, url?.Split('?')[0]);

            // Both the send and the body read observe the token. The body is read fully as text
            // before any parsing.
            var response = await client.SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // Only the media type is kept, without the charset, and it decides whether the body is
            // parsed.
            var contentType = response.Content.Headers.ContentType?.MediaType;
            
            // Parse response
            object? parsedData = null;
            // JSON and JavaScript content types are parsed. Every other type, and JSON that fails
            // to parse, is kept as the raw string.
            if (contentType?.Contains("application/json") == true || 
                contentType?.Contains("text/javascript") == true)
            {
                try
                {
                    // Deserializing to dynamic gives a JsonElement for the whole document, which
                    // the extraction helpers walk without converting it first.
                    parsedData = JsonSerializer.Deserialize<dynamic>(responseBody, _jsonOptions);
                }
                catch
                {
                    parsedData = responseBody;
                }
            }
            else
            {
                parsedData = responseBody;
            }

            // Extract headers
            var responseHeaders = response.Headers
                .Concat(response.Content.Headers)
                .ToDictionary(h => h.Key.ToLower(), h => string.Join(", ", h.Value));

            // Success follows IsSuccessStatusCode, so a 4xx or 5xx reply still carries its parsed
            // body and status code. Header names were lower-cased and repeated values joined with
            // a comma, which matches the lower-case Link lookup in the paginated loop.
            return new ApiSingleResult
            {
                Success = response.IsSuccessStatusCode,
                Data = parsedData,
                ContentType = contentType,
                StatusCode = (int)response.StatusCode,
                Headers = responseHeaders
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing API request to {Url}", url?.Split('?')[0]);
            return new ApiSingleResult
            {
                Success = false,
                Error = ex.Message,
                StatusCode = 0
            };
        }
    }

    /// <summary>
    /// Build request configuration from profile and endpoint
    /// </summary>
    private ApiRequest BuildRequestConfig(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        string? preRequestToken = null)
    {
        // Resolves each setting with the endpoint first and the profile-wide settings second, then
        // assembles the URL, headers and body for one request. ExecutePaginatedRequestAsync calls
        // this every round and then lets ApplyPagination append to the result.
        var globalSettings = profile.ApiConnectionSettings?.GlobalApiSettings;
        var endpointSettings = endpoint?.PayloadSettings;

        // With neither method set the request is a GET, which also means no body is built below.
        var method = endpoint?.Method?.ToString() ?? globalSettings?.Method?.ToString() ?? "GET";
        var baseUrl = endpoint?.BaseUrl ?? globalSettings?.BaseUrl ?? "";
        var urlPath = endpoint?.UrlPath ?? "";

        // default(BodyFormat) is the enum's zero value, used when neither level sets a format.
        var bodyFormat = endpointSettings?.BodyFormat ?? globalSettings?.BodyFormat ?? default(BodyFormat);

        // Merge headers
        var headers = MergeKeyValueLists(
            globalSettings?.Headers,
            endpointSettings?.Headers);

        // Merge query params
        var queryParams = MergeKeyValueLists(
            globalSettings?.QueryParams,
            endpointSettings?.Params);

        // Add pre-request token if available
        var auth = globalSettings?.Authentication;
        // A pre-request token goes into the query only when its placement targets a named query
        // parameter; header placement is handled in BuildHeaders. With a prefix, the value is the
        // prefix followed directly by the token.
        if (auth != null && auth.Type == AuthenticationType.PreRequest && !string.IsNullOrEmpty(preRequestToken))
        {
            if (auth.TokenPlacement?.Target == PreRequestTokenTarget.QueryParam && !string.IsNullOrEmpty(auth.TokenPlacement.ParamName))
            {
                var prefix = auth.TokenPlacement.Prefix ?? "";
                queryParams[auth.TokenPlacement.ParamName!] = prefix + preRequestToken;
            }
        }
        // Query-placed API keys are written after the merged parameters and the token, so they
        // replace any configured parameter with the same name.
        if (auth?.Type == AuthenticationType.ApiKey && auth.Placement == ApiKeyPlacement.Query &&
            !string.IsNullOrEmpty(auth.ApiKey) && !string.IsNullOrEmpty(auth.ParamName))
        {
            queryParams[auth.ParamName] = auth.ApiKey;
        }

        // Build URL
        var url = baseUrl.TrimEnd('/');
        if (!string.IsNullOrEmpty(urlPath))
        {
            // One slash always joins base and path: a base ending in '/' and a path starting with
            // '/' still give a single separator.
            url = url + "/" + urlPath.TrimStart('/');
        }

        // Add query params
        if (queryParams.Count > 0)
        {
            // Keys and values are percent-encoded, so a value containing a space or & cannot break
            // the query: a value of "a b" becomes a%20b.
            var queryString = string.Join("&", queryParams.Select(p => 
                $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
            // A base URL that already holds a query gets the new pairs after '&'; ApplyPagination
            // later appends by the same rule.
            url = url.Contains("?") ? url + "&" + queryString : url + "?" + queryString;
        }

        // Build headers with authentication
        var finalHeaders = BuildHeaders(headers, globalSettings?.Authentication, preRequestToken);

        // Build body
        string? body = null;
        // GET requests never get a body, even when one is configured.
        if (method.ToUpper() != "GET")
        {
            // The endpoint body replaces the profile body entirely; the two are not merged.
            var bodyContent = endpointSettings?.Body ?? globalSettings?.Body ?? "";

            body = BuildBody(bodyContent, bodyFormat, globalSettings?.Authentication);
        }

        // Add content-type if body exists
        if (!string.IsNullOrEmpty(body))
        {
            // A Content-Type set in the configured headers is kept; otherwise it follows the body
            // format. The header travels in this dictionary, and ExecuteRequestAsync moves it onto
            // the content.
            if (!finalHeaders.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
            {
                finalHeaders["Content-Type"] = bodyFormat == BodyFormat.Form 
                    ? "application/x-www-form-urlencoded" 
                    : "application/json";
            }
        }

        return new ApiRequest
        {
            Url = url,
            Method = method,
            Headers = finalHeaders,
            Body = body
        };
    }

    /// <summary>
    /// Merge key-value lists (endpoint values override global ones)
    /// </summary>
    private Dictionary<string, string> MergeKeyValueLists(
        List<KeyValueDto>? globalList,
        List<KeyValueDto>? endpointList)
    {
        // Later writes win, so an endpoint entry replaces a global one with the same key. Entries
        // with empty keys are skipped. Key comparison is case-sensitive, so Accept and accept
        // survive as separate entries.
        var result = new Dictionary<string, string>();

        // Add global values
        if (globalList != null)
        {
            foreach (var kv in globalList.Where(kv => !string.IsNullOrEmpty(kv.Key)))
            {
                result[kv.Key] = kv.Value;
            }
        }

        // Override with endpoint values
        if (endpointList != null)
        {
            foreach (var kv in endpointList.Where(kv => !string.IsNullOrEmpty(kv.Key)))
            {
                result[kv.Key] = kv.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Build headers with authentication
    /// </summary>
    private Dictionary<string, string> BuildHeaders(
        Dictionary<string, string> headers,
        AuthenticationConfigDto? authentication,
        string? preRequestToken = null)
    {
        // Copies the merged headers so that adding auth does not change the dictionary passed in.
        // Auth headers overwrite configured headers of the same name.
        var result = new Dictionary<string, string>(headers);

        if (authentication == null) return result;

        switch (authentication.Type)
        {
            case AuthenticationType.Basic:
                if (!string.IsNullOrEmpty(authentication.Username) && !string.IsNullOrEmpty(authentication.Password))
                {
                    // Username and password are joined with a colon and Base64-encoded: user a
                    // with password b gives YTpi.
                    var credentials = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes($"{authentication.Username}:{authentication.Password}"));
                    result["Authorization"] = $"Basic {credentials}";
                }
                break;

            case AuthenticationType.Bearer:
                if (!string.IsNullOrEmpty(authentication.Token))
                {
                    result["Authorization"] = $"Bearer {authentication.Token}";
                }
                break;

            case AuthenticationType.ApiKey:
                if (!string.IsNullOrEmpty(authentication.ApiKey) && !string.IsNullOrEmpty(authentication.ParamName))
                {
                    // Query placement is added to the URL in BuildRequestConfig and body placement
                    // in BuildBody; cookie placement goes in the Cookie header.
                    if (authentication.Placement == ApiKeyPlacement.Header)
                    {
                        // The header name is the configured parameter name, so any configured
                        // header by that name is replaced.
                        result[authentication.ParamName] = authentication.ApiKey;
                    }
                    else if (authentication.Placement == ApiKeyPlacement.Cookie)
                    {
                        // This sets the whole Cookie header and replaces any configured cookies.
                        result["Cookie"] = $"{authentication.ParamName}={authentication.ApiKey}";
                    }
                }
                break;

            case AuthenticationType.OAuth2:
                // Only a token already stored in the authenticated response is used; no token is
                // fetched here.
                if (!string.IsNullOrEmpty(authentication.AuthenticatedResponse?.AccessToken))
                {
                    result["Authorization"] = $"Bearer {authentication.AuthenticatedResponse.AccessToken}";
                }
                break;

            case AuthenticationType.PreRequest:
                if (!string.IsNullOrEmpty(preRequestToken))
                {
                    // Query-parameter placement was already handled in BuildRequestConfig; only
                    // header placement is applied here. It defaults to the Authorization header
                    // with no prefix.
                    if (authentication.TokenPlacement?.Target == PreRequestTokenTarget.Header)
                    {
                        var paramName = authentication.TokenPlacement.ParamName ?? "Authorization";
                        var prefix = authentication.TokenPlacement.Prefix ?? "";
                        result[paramName] = prefix + preRequestToken;
                    }
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Build request body
    /// </summary>
    private string? BuildBody(
        string body,
        BodyFormat? bodyFormat,
        AuthenticationConfigDto? authentication)
    {
        // Blank or whitespace-only body text means no body at all, which also keeps
        // BuildRequestConfig from adding a Content-Type.
        if (string.IsNullOrWhiteSpace(body))
            return null;

        // Trimming also lets the first-character check in the catch filter below see the first
        // real character.
        var finalBody = body.Trim();

        // Handle JSON (falls back to GraphQL)
        if (bodyFormat == BodyFormat.Json)
        {
            // A JSON object is round-tripped through a dictionary so that an API key can be added
            // to it. The formatting and whitespace of the configured text are not kept.
            try
            {
                // A JSON body that is an array or a scalar fails to deserialize to a dictionary
                // and is sent as-is below; only text that is not JSON is wrapped as GraphQL.
                var parsedBody = JsonSerializer.Deserialize<Dictionary<string, object>>(finalBody, _jsonOptions);
                
                // Add API key in body if needed
                if (authentication?.Type == AuthenticationType.ApiKey && 
                    authentication.Placement == ApiKeyPlacement.Body &&
                    !string.IsNullOrEmpty(authentication.ApiKey) &&
                    !string.IsNullOrEmpty(authentication.ParamName) &&
                    parsedBody != null)
                {
                    parsedBody[authentication.ParamName] = authentication.ApiKey;
                }

                // A body of the literal null deserializes to a null dictionary and is written back
                // as null.
                return JsonSerializer.Serialize(parsedBody);
            }
            catch (JsonException) when (finalBody[0] is '[' or '"' or '-' || char.IsDigit(finalBody[0]))
            {
                // Text starting with '[', a quote, a minus sign or a digit is taken as a JSON
                // array or scalar and sent unchanged, without any body API key.
                return finalBody;
            }
            catch
            {
                // Not a JSON object - send it as a GraphQL query
                var graphqlBody = new Dictionary<string, object>
                {
                    ["query"] = finalBody,
                    ["variables"] = new Dictionary<string, object>()
                };

                // Add API key if needed
                if (authentication?.Type == AuthenticationType.ApiKey && 
                    authentication.Placement == ApiKeyPlacement.Body &&
                    !string.IsNullOrEmpty(authentication.ApiKey) &&
                    !string.IsNullOrEmpty(authentication.ParamName))
                {
                    graphqlBody[authentication.ParamName] = authentication.ApiKey;
                }

                // For example, the text { items { id } } is sent as a JSON object with that text
                // under query and an empty variables object.
                return JsonSerializer.Serialize(graphqlBody);
            }
        }

        // Handle form data
        if (bodyFormat == BodyFormat.Form)
        {
            // The configured body text is sent as-is (already "a=1&b=2"), followed by the API key
            // when it is placed in the body.
            var formParams = new Dictionary<string, string>();

            if (authentication?.Type == AuthenticationType.ApiKey && 
                authentication.Placement == ApiKeyPlacement.Body &&
                !string.IsNullOrEmpty(authentication.ApiKey) &&
                !string.IsNullOrEmpty(authentication.ParamName))
            {
                formParams[authentication.ParamName] = authentication.ApiKey;
            }

            // Example: a body of a=1&b=2, with key name token and key xyz, becomes
            // a=1&b=2&token=xyz; with no key, the configured text is returned alone. Only the
            // added pair is percent-encoded.
            return string.Join("&", formParams.Select(p => 
                $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}").Prepend(finalBody));
        }

        // Any other format sends the trimmed text unchanged and never adds a body API key.
        return finalBody;
    }

    /// <summary>
    /// Parse date value in various formats
    /// </summary>
    private DateTime? ParseDate(string? value, string? format)
    {
        // Tries the configured exact format first, then a general invariant-culture parse. When
        // both fail the result is null, which ApplyPagination treats as missing.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!string.IsNullOrWhiteSpace(format) &&
            DateTime.TryParseExact(value, format, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var exactDate))
        {
            return exactDate;
        }

        // AssumeLocal treats values without zone information as local time, which matches the
        // DateTime.Now fallback used for the end date.
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var parsedDate))
        {
            return parsedDate;
        }

        return null;
    }

    /// <summary>
    /// Apply pagination settings to request
    /// </summary>
    private void ApplyPagination(PaginationSettingsDto? pagination, ApiRequest request, PaginationState state)
    {
        // Adds this round's paging values to the request BuildRequestConfig just produced. The
        // link-based types have no case here, because the caller swaps their next URL in directly.
        if (pagination == null || pagination.Type == null || pagination.Type == PaginationType.None)
            return;

        // Needed for body placement, since GET requests carry no body.
        bool isGet = (request.Method?.ToUpper() ?? "GET") == "GET";

        switch (pagination.Type)
        {
            case PaginationType.PageNumber:
                var pageParams = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(pagination.ParamName))
                {
                    // Example: with ParamName page, PageSizeParamName size and PageSize 50, the
                    // third round adds page=3&size=50 when the values are placed as query
                    // parameters.
                    pageParams[pagination.ParamName!] = state.CurrentPage.ToString();
                }
                if (!string.IsNullOrEmpty(pagination.PageSizeParamName) && pagination.PageSize.HasValue)
                {
                    pageParams[pagination.PageSizeParamName!] = pagination.PageSize.Value.ToString();
                }
                AppendParams(request, pageParams, pagination.Location.GetValueOrDefault(), isGet);
                break;

            case PaginationType.OffsetLimit:
                var offsetParams = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(pagination.OffsetParamName))
                {
                    // The offset is sent even when it is zero, so the first request carries offset
                    // 0.
                    offsetParams[pagination.OffsetParamName!] = state.CurrentOffset.ToString();
                }
                if (!string.IsNullOrEmpty(pagination.LimitParamName) && pagination.LimitValue.HasValue)
                {
                    offsetParams[pagination.LimitParamName!] = pagination.LimitValue.Value.ToString();
                }
                AppendParams(request, offsetParams, pagination.Location.GetValueOrDefault(), isGet);
                break;

            case PaginationType.Cursor:
                // With no cursor, which is the first round unless InitialCursor is set, no cursor
                // parameter is sent, and that is how the first page is requested.
                if (!string.IsNullOrEmpty(state.CurrentCursor) && !string.IsNullOrEmpty(pagination.CursorParamName))
                {
                    var cursorParams = new Dictionary<string, string>
                    {
                        [pagination.CursorParamName!] = state.CurrentCursor
                    };
                    AppendParams(request, cursorParams, pagination.Location.GetValueOrDefault(), isGet);
                }
                break;

            case PaginationType.DateRange:
                // These parse the settings again only if the caller passed no dates; in the
                // paginated loop both are already set.
                if (state.CurrentStartDate == null)
                {
                    state.CurrentStartDate = ParseDate(pagination.InitialDate, pagination.DateFormat);
                }

                if (state.FinalEndDate == null)
                {
                    var endDate = ParseDate(pagination.EndDate, pagination.DateFormat);
                    state.FinalEndDate = endDate ?? DateTime.Now;
                }

                if (state.CurrentStartDate == null || state.FinalEndDate == null)
                {
                    _logger.LogWarning("DateRange pagination requires valid initialDate and endDate/current date");
                    return;
                }

                // The same format string both parses the settings and writes the parameters.
                // Without one, dates go out as year-month-day.
                var dateFormat = string.IsNullOrWhiteSpace(pagination.DateFormat) 
                    ? "yyyy-MM-dd" 
                    : pagination.DateFormat;

                var windowStart = state.CurrentStartDate.Value;
                DateTime nextStepStart;
                // Any period other than Year, including none, steps by one month.
                if (pagination.DatePeriod.GetValueOrDefault() == PaginationDatePeriod.Year)
                {
                    nextStepStart = windowStart.AddYears(1);
                }
                else
                {
                    nextStepStart = windowStart.AddMonths(1);
                }
                // Each window ends the day before the next one starts, so windows are inclusive at
                // both ends and do not overlap.
                var windowEnd = nextStepStart.AddDays(-1);
                
                // The last window is clipped: a window that would end after the final end date
                // ends on that date instead. The next start then lies past it, which ends the
                // loop.
                var effectiveEnd = windowEnd > state.FinalEndDate.Value ? state.FinalEndDate.Value : windowEnd;

                // Handed back to ExecutePaginatedRequestAsync through the shared state object,
                // where it decides whether another window follows.
                state.NextStartDate = nextStepStart;

                var dateParams = new Dictionary<string, string>();
                var startParamName = pagination.StartDateParamName ?? "startDate";
                // Dates are formatted with the invariant culture, so separators and digits do not
                // depend on the server's culture settings.
                dateParams[startParamName] = state.CurrentStartDate.Value.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                var endParamName = pagination.EndDateParamName ?? "endDate";
                dateParams[endParamName] = effectiveEnd.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture);

                AppendParams(request, dateParams, pagination.Location.GetValueOrDefault(), isGet);
                break;
        }
    }

    /// <summary>
    /// Append parameters to request based on location
    /// </summary>
    private void AppendParams(
        ApiRequest request,
        Dictionary<string, string> parms,
        PaginationLocation location,
        bool isGet)
    {
        // With nothing to add, the URL and body stay untouched, so no stray '?' is appended.
        if (parms.Count == 0) return;

        switch (location)
        {
            case PaginationLocation.Param:
                var queryString = string.Join("&", parms.Select(p => 
                    $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
                // Appends after any query already present: a URL ending in ?a=1 becomes
                // ?a=1&page=2.
                request.Url = request.Url.Contains("?") 
                    ? request.Url + "&" + queryString 
                    : request.Url + "?" + queryString;
                break;

            case PaginationLocation.Header:
                foreach (var param in parms)
                {
                    // Header placement overwrites any header of the same name set by configuration
                    // or auth.
                    request.Headers[param.Key] = param.Value;
                }
                break;

            case PaginationLocation.Body:
                // Body placement on a GET request is dropped, since no body is sent for GET.
                if (!isGet)
                {
                    MergeParamsIntoBody(request, parms);
                }
                break;
        }
    }

    /// <summary>
    /// Merge pagination parameters into request body
    /// </summary>
    private void MergeParamsIntoBody(ApiRequest request, Dictionary<string, string> parms)
    {
        // The Content-Type decided in BuildRequestConfig selects the body format; without one, the
        // body is treated as JSON.
        var contentType = request.Headers.FirstOrDefault(h => 
            h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value ?? "application/json";

        if (contentType.Contains("application/x-www-form-urlencoded"))
        {
            // Form URL-encoded
            var existingParams = string.IsNullOrEmpty(request.Body)
                ? new Dictionary<string, string>()
                : request.Body.Split('&').Select(p => p.Split('=')).Where(parts => parts.Length == 2)
                    .ToDictionary(parts => Uri.UnescapeDataString(parts[0]), parts => Uri.UnescapeDataString(parts[1]));

            // Existing pairs are decoded first and then overwritten by key, so a new page value
            // replaces the earlier one instead of appearing twice. Pairs that do not split into
            // exactly two pieces on '=' are left out of the rebuilt body.
            foreach (var param in parms)
            {
                existingParams[param.Key] = param.Value;
            }

            // Every pair is re-encoded, so the whole body is rewritten even when only one value
            // changes.
            request.Body = string.Join("&", existingParams.Select(p => 
                $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        }
        else
        {
            // JSON body
            Dictionary<string, object>? bodyObj = null;

            try
            {
                // A body that is empty or not a JSON object ends up null and is replaced by a new
                // object holding only the pagination values.
                if (!string.IsNullOrEmpty(request.Body))
                {
                    bodyObj = JsonSerializer.Deserialize<Dictionary<string, object>>(request.Body, _jsonOptions);
                }
            }
            catch
            {
                bodyObj = null;
            }

            bodyObj ??= new Dictionary<string, object>();

            // A string query field marks a GraphQL body, whose paging values belong inside
            // variables rather than at the top level.
            bool isGraphQL = bodyObj.ContainsKey("query") && 
                            (bodyObj["query"] is string || (bodyObj["query"] is JsonElement je && je.ValueKind == JsonValueKind.String));

            foreach (var param in parms)
            {
                // A GraphQL body without a variables key gets the values at the top level, like
                // any other JSON body.
                if (isGraphQL && bodyObj.ContainsKey("variables"))
                {
                    var variables = bodyObj["variables"];
                    if (variables is JsonElement jeVars && jeVars.ValueKind == JsonValueKind.Object)
                    {
                        // A variables value from a parsed body is still a JsonElement, so it is
                        // turned into a dictionary before a value is added and is then written
                        // back.
                        var variablesDict = JsonSerializer.Deserialize<Dictionary<string, object>>(jeVars.GetRawText(), _jsonOptions)
                            ?? new Dictionary<string, object>();
                        // Values are strings, so page 2 is sent as "2" rather than the number 2.
                        variablesDict[param.Key] = param.Value;
                        bodyObj["variables"] = variablesDict;
                    }
                    else
                    {
                        // Any other variables shape goes through SetDeepValue, which replaces
                        // anything that is not an object with a new dictionary.
                        SetDeepValue(bodyObj, "variables." + param.Key, param.Value);
                    }
                }
                else
                {
                    // A dotted key such as data.page writes page inside a nested data object
                    // instead of creating a top-level key that contains a dot.
                    SetDeepValue(bodyObj, param.Key, param.Value);
                }
            }

            request.Body = JsonSerializer.Serialize(bodyObj);
            // The header is forced to JSON because the body was just rewritten as JSON, even when
            // no Content-Type was configured.
            request.Headers["Content-Type"] = "application/json";
        }
    }

    /// <summary>
    /// Set value at a deep path (e.g., "variables.page")
    /// </summary>
    private void SetDeepValue(Dictionary<string, object> target, string path, object value)
    {
        // Walks every segment but the last, creating or converting each level into a dictionary,
        // then sets the last one. For variables.page on a body whose variables is the number 5,
        // the number is replaced by a new object holding page.
        var parts = path.Split('.');
        Dictionary<string, object> current = target;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            var part = parts[i];
            if (!current.ContainsKey(part) || current[part] == null)
            {
                current[part] = new Dictionary<string, object>();
            }

            var next = current[part];
            if (next is Dictionary<string, object> dict)
            {
                current = dict;
            }
            else if (next is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                // A nested object from parsed JSON arrives as a read-only JsonElement, so it is
                // copied into a dictionary and stored back in its parent before the walk goes
                // deeper.
                var newDict = JsonSerializer.Deserialize<Dictionary<string, object>>(je.GetRawText(), _jsonOptions)
                    ?? new Dictionary<string, object>();
                current[part] = newDict;
                current = newDict;
            }
            else
            {
                // A string, number or array in the way is overwritten, and its value is lost.
                current[part] = new Dictionary<string, object>();
                current = (Dictionary<string, object>)current[part];
            }
        }

        current[parts[parts.Length - 1]] = value;
    }

    /// <summary>
    /// Extract array from nested response structure - returns list of dictionaries
    /// </summary>
    private List<Dictionary<string, object>> ExtractArrayFromResponse(object? response, string? path)
    {
        // Always returns a list, never null; an empty list means nothing usable was found. Each
        // row is a dictionary, and values that are not objects are wrapped under the key value.
        if (response == null)
            return new List<Dictionary<string, object>>();

        // An empty path means the response itself is expected to be the array.
        var extractedData = string.IsNullOrEmpty(path)
            ? response
            : ExtractValueFromPath(response, path);

        if (extractedData == null)
            return new List<Dictionary<string, object>>();

        // If it's a JsonElement that's an array, convert it properly
        if (extractedData is JsonElement jsonElement)
        {
            // A JSON value that is not an array, such as a single object, skips this block and
            // every branch below, so the result is an empty list.
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                var result = new List<Dictionary<string, object>>();
                foreach (var item in jsonElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        // Object items become dictionaries whose values are still JsonElement
                        // instances, since deserializing into object keeps nested values as JSON
                        // elements.
                        var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(item.GetRawText(), _jsonOptions);
                        if (dict != null)
                        {
                            result.Add(dict);
                        }
                    }
                    else if (item.ValueKind == JsonValueKind.Array)
                    {
                        // Wrap nested arrays in a dictionary under "value"
                        try
                        {
                            // A nested array item such as [1,2] becomes one row with that list
                            // under value.
                            var arrayFromJson = JsonSerializer.Deserialize<List<object>>(item.GetRawText(), _jsonOptions);
                            result.Add(new Dictionary<string, object> { ["value"] = arrayFromJson });
                        }
                        catch
                        {
                            // Fallback: keep the raw JSON text
                            result.Add(new Dictionary<string, object> { ["value"] = item.GetRawText() });
                        }
                    }
                    else
                    {
                        // Wrap primitive values in a dictionary
                        var value = ConvertJsonElement(item);
                        // A number item 7 becomes a row with the long 7 under value, through
                        // ConvertJsonElement.
                        result.Add(new Dictionary<string, object> { ["value"] = value });
                    }
                }
                return result;
            }
        }

        // Handle List<Dictionary<string, object>> directly
        if (extractedData is List<Dictionary<string, object>> list)
        {
            // Values that already have the row shape are returned as the same list, not as a copy.
            return list;
        }

        // Handle collections
        if (extractedData is IEnumerable<object> enumerable)
        {
            // Reached with the lists ExtractValueFromPath builds when it maps a path over an array
            // or converts a JSON array.
            var result = new List<Dictionary<string, object>>();
            foreach (var item in enumerable)
            {
                // Handle null values - create dictionary with null value
                if (item == null)
                {
                    // A null item still takes a row, so the row count matches the item count.
                    result.Add(new Dictionary<string, object> { ["value"] = null });
                    continue;
                }

                if (item is Dictionary<string, object> dict)
                {
                    result.Add(dict);
                }
                else if (item is JsonElement jsonItem)
                {
                    if (jsonItem.ValueKind == JsonValueKind.Object)
                    {
                        // Objects are converted fully to native values here, unlike in the array
                        // branch above, where nested values stay JsonElement.
                        if (ConvertJsonElement(jsonItem) is Dictionary<string, object> obj)
                        {
                            result.Add(obj);
                        }
                    }
                    else
                    {
                        // Wrap arrays and primitive values
                        var value = ConvertJsonElement(jsonItem);
                        result.Add(new Dictionary<string, object> { ["value"] = value });
                    }
                }
                else
                {
                    // Wrap primitive values (string, number, etc) in a dictionary with "value" key
                    result.Add(new Dictionary<string, object> { ["value"] = item });
                }
            }
            return result;
        }

        return new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Extract value from nested path (e.g., "data.results" or "response.[0].data")
    /// </summary>
    private object? ExtractValueFromPath(object? data, string path)
    {
        // Walks the path one segment at a time. A null or empty path returns the data as it is,
        // and a null reached along the way returns null.
        if (data == null || string.IsNullOrEmpty(path))
            return data;

        // Normalize path separators - handle " > " as "."
        path = path.Replace(" > ", ".");

        // Example: "data > items" becomes data.items and reads items inside data.
        var parts = path.Split('.');
        var current = data;

        foreach (var part in parts)
        {
            if (current == null)
            {
                return null;
            }

            // Handle arrays - if current is an array, try to extract property from each element
            if (current is IEnumerable<object> arrayEnum && !(current is string) && !(current is Dictionary<string, object>))
            {
                // Lists built by earlier steps are mapped item by item: results.id over a list of
                // objects gives a list of ids, with null where an object has no id.
                var list = new List<object?>();
                foreach (var item in arrayEnum)
                {
                    var extracted = ExtractPropertyFromItem(item, part);
                    list.Add(extracted);
                }
                current = list; // Return array of extracted values
            }
            else
            {
                // Single item extraction
                var extracted = ExtractPropertyFromItem(current, part);
                if (extracted == null)
                {
                    // If it's a JsonElement array, try indexed access or map over array
                    if (current is JsonElement jsonArray && jsonArray.ValueKind == JsonValueKind.Array)
                    {
                        // A numeric segment indexes a JSON array directly, so results.0.name reads
                        // the first element's name. This works only while the value is still a
                        // JSON array, not after it has been mapped into a list.
                        if (int.TryParse(part, out var index) && index >= 0 && index < jsonArray.GetArrayLength())
                        {
                            current = jsonArray[index];
                        }
                        else
                        {
                            // If index access fails, map over array elements (fallback)
                            var mappedList = new List<object?>();
                            // Any other segment on a JSON array reads that property from each
                            // element and gives a list.
                            foreach (var element in jsonArray.EnumerateArray())
                            {
                                var elementValue = ExtractPropertyFromItem(element, part);
                                mappedList.Add(elementValue);
                            }
                            current = mappedList;
                        }
                    }
                    else
                    {
                        // Reached for a missing property or a scalar; the null makes the next
                        // segment return null.
                        current = extracted;
                    }
                }
                else
                {
                    current = extracted;
                }
            }
        }

        // Handle JsonElement conversion
        if (current is JsonElement jsonElement)
        {
            // A JsonElement result becomes native strings, numbers, lists or dictionaries, so
            // callers such as the cursor and next-link readers can test for a string.
            return ConvertJsonElement(jsonElement);
        }

        return current;
    }

    /// <summary>
    /// Extract property from an item (handles JsonElement, Dictionary, etc)
    /// </summary>
    private object? ExtractPropertyFromItem(object? item, string propertyName)
    {
        // Looks up one property by exact name first, then takes the first name that matches
        // regardless of case. Anything that is not a JSON object or a dictionary yields null.
        if (item == null) return null;

        // Handle JsonElement
        if (item is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Object)
            {
                if (jsonElement.TryGetProperty(propertyName, out var prop))
                {
                    return prop;
                }

                // Case-insensitive search
                foreach (var property in jsonElement.EnumerateObject())
                {
                    // When names differ only in case, the first one in document order wins.
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
            }
            return null;
        }

        // Handle Dictionary
        if (item is Dictionary<string, object> dict)
        {
            if (dict.TryGetValue(propertyName, out var val))
            {
                return val;
            }

            // Case-insensitive search
            var key = dict.Keys.FirstOrDefault(k => string.Equals(k, propertyName, StringComparison.OrdinalIgnoreCase));
            if (key != null)
            {
                return dict[key];
            }
            return null;
        }

        // Other dictionary types, such as those with string values, are searched the same way,
        // with keys compared as strings.
        if (item is IDictionary dictionary)
        {
            if (dictionary.Contains(propertyName))
            {
                return dictionary[propertyName];
            }

            // Case-insensitive search
            foreach (var k in dictionary.Keys)
            {
                if (string.Equals(k?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return dictionary[k];
                }
            }
            return null;
        }

        return null;
    }

    /// <summary>
    /// Convert JsonElement to native C# object
    /// </summary>
    internal static object? ConvertJsonElement(JsonElement element)
    {
        // Recursively copies a JSON value into native .NET values: objects into dictionaries,
        // arrays into lists, and scalars into string, long, double, bool or null.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // With duplicate property names the last value is kept, since each write replaces
                // the earlier one.
                var dict = new Dictionary<string, object?>();
                foreach (var prop in element.EnumerateObject())
                {
                    dict[prop.Name] = ConvertJsonElement(prop.Value);
                }
                return dict;

            case JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in element.EnumerateArray())
                {
                    list.Add(ConvertJsonElement(item));
                }
                return list;

            case JsonValueKind.String:
                return element.GetString();

            case JsonValueKind.Number:
                // Integers stay long, so ids beyond 2^53 keep every digit; other numbers become double.
                return element.TryGetInt64(out var integer) ? integer : (object)element.GetDouble();

            case JsonValueKind.True:
                return true;

            case JsonValueKind.False:
                return false;

            case JsonValueKind.Null:
                return null;

            default:
                // Any other kind falls back to its raw JSON text.
                return element.GetRawText();
        }
    }

    /// <summary>
    /// Resolve a next-page link against the current request URL; links to another origin are not followed
    /// </summary>
    private string? ResolveNextLink(string? link, string currentUrl)
    {
        // Turns a possibly relative link into an absolute URL. A link of ?page=2 keeps the current
        // scheme, host and path and swaps in the new query, and a path starting with / keeps the
        // scheme and host.
        if (string.IsNullOrEmpty(link))
            return null;

        // An unparsable current URL or link returns null, which callers read as no next page.
        if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var current) ||
            !Uri.TryCreate(current, link, out var next))
        {
            return null;
        }

        // Scheme, host and port must all match, so even a switch from http to https ends
        // pagination.
        if (Uri.Compare(current, next, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            _logger.LogWarning("Next page link points to a different origin ({Host}); stopping pagination", next.Host);
            return null;
        }

        return next.AbsoluteUri;
    }

    /// <summary>
    /// Parse Link header (RFC 5988)
    /// </summary>
    private Dictionary<string, string> ParseLinkHeader(string header)
    {
        // Maps each relation name to its URL: a header of <A>; rel="next", <B>; rel="last" gives
        // next for A and last for B. Entries without angle brackets or without a rel are skipped,
        // and a later entry with the same rel replaces an earlier one.
        var result = new Dictionary<string, string>();

        if (string.IsNullOrEmpty(header))
            return result;

        var parts = header.Split(',');
        foreach (var part in parts)
        {
            var section = part.Split(';');
            if (section.Length >= 2)
            {
                var urlMatch = section[0].Trim();
                if (urlMatch.StartsWith("<") && urlMatch.EndsWith(">"))
                {
                    var url = urlMatch.Substring(1, urlMatch.Length - 2);
                    foreach (var relSection in section.Skip(1))
                    {
                        // Quotes are optional, so rel=next and rel="next" both match; only the
                        // first rel in an entry is used.
                        var relMatch = Regex.Match(relSection.Trim(), @"rel=""?([^""]+)""?");
                        if (relMatch.Success)
                        {
                            result[relMatch.Groups[1].Value] = url;
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }

    // Helper classes
    private class ApiRequest
    {
        /// <summary>
        /// A mutable request under construction: BuildRequestConfig builds a new one each round,
        /// and ApplyPagination and the paginated loop then edit it in place.
        /// </summary>
        public string Url { get; set; } = "";
        public string Method { get; set; } = "GET";
        /// <summary>
        /// Includes Content-Type, which ExecuteRequestAsync moves onto the content.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new();
        public string? Body { get; set; }
    }

    /// <summary>
    /// Carries the loop's position into ApplyPagination each round and returns NextStartDate from
    /// it. A new instance is made every round, so nothing in it carries over between rounds.
    /// </summary>
    private class PaginationState
    {
        public int CurrentPage { get; set; } = 1;
        public int CurrentOffset { get; set; } = 0;
        public string? CurrentCursor { get; set; }
        public DateTime? CurrentStartDate { get; set; }
        /// <summary>
        /// Set only by ApplyPagination for date ranges; it is the day after the current window
        /// ends.
        /// </summary>
        public DateTime? NextStartDate { get; set; }
        public DateTime? FinalEndDate { get; set; }
    }
}
