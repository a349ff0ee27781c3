namespace MeasureApi.Services.RateLimiting;

/// <summary>
/// Limita quantas requisições começam por minuto para cada chave (ex.: o perfil da API).
/// </summary>
public interface IRateLimiter
{
    /// <summary>
    /// Retorna quando a chave tem uma vaga na janela do último minuto; até lá espera. O
    /// cancelamento encerra a espera com OperationCanceledException.
    /// </summary>
    Task WaitForSlotAsync(string key, int maxRequestsPerMinute, CancellationToken cancellationToken = default);
}
