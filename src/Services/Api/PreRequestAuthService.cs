/*
 * Obtains an authentication token for a connection profile by sending one configured HTTP
 * pre-request and reading the token from the response, caching the outcome per profile.
 * ExecutePreRequestAsync checks the cache, takes a per-profile semaphore and checks again, so
 * concurrent callers for one profile send one request. ExecutePreRequestInternalAsync builds
 * headers and body, sends them through IApiService and checks the status. ExtractToken then reads
 * a response header or a dotted path in the body. Entries stay cached until ClearCache empties the
 * whole cache.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Api;

public class PreRequestAuthResult
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    public string? Error { get; set; }
}

public class PreRequestAuthService : IPreRequestAuthService
{
    private readonly IApiService _apiService;
    private readonly ILogger<PreRequestAuthService> _logger;
    /// <summary>
    /// Keyed by profile ID alone and stores failed results too, so a profile keeps getting its
    /// stored result, even after its authentication config changes, until ClearCache runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreRequestAuthResult> _tokenCache = new();
    /// <summary>
    /// One single-slot semaphore per profile: callers for the same profile queue, while different
    /// profiles proceed in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _profileLocks = new();

    public PreRequestAuthService(IApiService apiService, ILogger<PreRequestAuthService> logger)
    {
        _apiService = apiService;
        _logger = logger;
    }

    public async Task<PreRequestAuthResult> ExecutePreRequestAsync(
        string profileId,
        AuthenticationConfigDto authentication,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(profileId))
        {
            return new PreRequestAuthResult { Success = false, Error = "Profile ID is required" };
        }

        // Check cache first
        if (_tokenCache.TryGetValue(profileId, out var cachedResult))
        {
            _logger.LogDebug("Using cached pre-request token for profile {ProfileId}", profileId);
            return cachedResult;
        }

        // Get or create a lock for this profile to prevent concurrent requests
        var profileLock = _profileLocks.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));

        // If cancellation fires here, WaitAsync throws before the try block, so Release is never
        // called for a slot that was not taken.
        await profileLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check cache after acquiring lock
            if (_tokenCache.TryGetValue(profileId, out cachedResult))
            {
                return cachedResult;
            }

            // Execute pre-request
            var result = await ExecutePreRequestInternalAsync(authentication, cancellationToken);

            // Cache the result
            _tokenCache[profileId] = result;

            return result;
        }
        finally
        {
            profileLock.Release();
        }
    }

    public void ClearCache()
    {
        _tokenCache.Clear();
    }

    private async Task<PreRequestAuthResult> ExecutePreRequestInternalAsync(
        AuthenticationConfigDto authentication,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(authentication.PreRequestUrl))
        {
            return new PreRequestAuthResult { Success = false, Error = "Pre-request URL is not configured" };
        }

        // POST is used when no method is configured.
        var method = authentication.PreRequestMethod ?? "POST";

        // Build headers
        var headers = new Dictionary<string, string>();
        if (authentication.PreRequestHeaders != null)
        {
            // Headers with empty keys are dropped, and a repeated key keeps its last value.
            foreach (var header in authentication.PreRequestHeaders.Where(h => !string.IsNullOrEmpty(h.Key)))
            {
                headers[header.Key] = header.Value;
            }
        }

        // Build body
        string? body = authentication.PreRequestBody;
        if (!string.IsNullOrEmpty(body))
        {
            // Set content type if not specified
            if (!headers.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
            {
                // A Content-Type is added only when there is a body and no header of that name in
                // any casing; "Form" lowercases to "form" and gives the urlencoded type, while any
                // other value or none gives JSON.
                var bodyFormat = authentication.PreRequestBodyFormat?.ToLower() ?? "json";
                headers["Content-Type"] = bodyFormat == "form"
                    ? "application/x-www-form-urlencoded"
                    : "application/json";
            }
        }

        _logger.LogInformation(
            "Executing pre-request auth: {Method} {Url}",
            method,
            authentication.PreRequestUrl);

        // Execute the request
        var response = await _apiService.ExecuteRequestAsync(
            authentication.PreRequestUrl,
            method,
            headers,
            body,
            cancellationToken);

        // Check if the response was successful
        if (!response.Success || response.StatusCode < 200 || response.StatusCode >= 300)
        {
            // Both the Success flag and a 2xx status are required, so a response flagged
            // successful with status 302 still fails here.
            var error = $"Pre-request failed with status {response.StatusCode}: {response.Error}";
            _logger.LogError(error);
            return new PreRequestAuthResult { Success = false, Error = error };
        }

        // Extract token from response
        var token = ExtractToken(response, authentication.TokenExtraction);

        if (string.IsNullOrEmpty(token))
        {
            // An empty or missing token counts as failure, and the message includes the configured
            // path.
            return new PreRequestAuthResult
            {
                Success = false,
                Error = $"Failed to extract token from pre-request response using path '{authentication.TokenExtraction?.Path}'"
            };
        }

        _logger.LogInformation("Pre-request auth successful, token extracted");

        return new PreRequestAuthResult { Success = true, Token = token };
    }

    public static string? ExtractToken(ApiSingleResult response, TokenExtractionConfigDto? extraction)
    {
        if (extraction == null || string.IsNullOrEmpty(extraction.Path))
        {
            return null;
        }

        // If source is header, extract from response headers
        if (extraction.Source == PreRequestTokenSource.Header)
        {
            // The lookup uses the lower-cased path, so "X-Auth-Token" becomes "x-auth-token" and
            // matches only a key stored in that form, unless the dictionary compares
            // case-insensitively.
            if (response.Headers != null &&
                response.Headers.TryGetValue(extraction.Path.ToLower(), out var headerValue))
            {
                return headerValue;
            }
            return null;
        }

        // Extract from JSON body using JSON path
        return ExtractValueFromJsonPath(response.Data, extraction.Path);
    }

    public static string? ExtractValueFromJsonPath(object? data, string path)
    {
        if (data == null || string.IsNullOrEmpty(path))
            return null;

        try
        {
            // Convert data to JsonElement
            JsonElement jsonElement;
            // Any object other than a JsonElement is serialized with the camel-case options and
            // parsed back, so a POCO property AccessToken appears as accessToken.
            if (data is JsonElement element)
            {
                jsonElement = element;
            }
            else
            {
                var json = JsonSerializer.Serialize(data, _jsonOptions);
                jsonElement = JsonSerializer.Deserialize<JsonElement>(json, _jsonOptions);
            }

            // Navigate the path (e.g., "data.token" or "access_token")
            var parts = path.Split('.');
            var current = jsonElement;

            // Segments only step into objects; a segment reached on an array or scalar ends with
            // null. Trace: path "data.token" on {"data":{"token":"abc"}} steps into data, then
            // token, and returns "abc".
            foreach (var part in parts)
            {
                if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(part, out var next))
                {
                    current = next;
                }
                else
                {
                    // Try case-insensitive match
                    bool found = false;
                    // Falls back to the first property in document order whose name matches
                    // ignoring case, so "Data" is found for the segment "data".
                    if (current.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in current.EnumerateObject())
                        {
                            if (prop.Name.Equals(part, StringComparison.OrdinalIgnoreCase))
                            {
                                current = prop.Value;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        return null;
                    }
                }
            }

            // Strings come back unquoted through GetString; other kinds come back as raw JSON with
            // outer quotes trimmed, so 3600 gives "3600", true gives "true" and an object gives
            // its JSON text.
            return current.ValueKind == JsonValueKind.String
                ? current.GetString()
                : current.GetRawText().Trim('"');
        }
        catch
        {
            // Any exception during conversion or traversal yields null, which the caller reports
            // as a failed extraction.
            return null;
        }
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
