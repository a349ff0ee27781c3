/*
 * Obtains a token through a preliminary request per profile, with a cache that can be cleared.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Api;

public interface IPreRequestAuthService
{
    Task<PreRequestAuthResult> ExecutePreRequestAsync(string profileId, AuthenticationConfigDto authentication, CancellationToken cancellationToken = default);
    void ClearCache();
}
