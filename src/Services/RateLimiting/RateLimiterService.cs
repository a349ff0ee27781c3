using System.Collections.Concurrent;

namespace MeasureApi.Services.RateLimiting;

/// <summary>
/// Janela deslizante de um minuto por chave: guarda o início de cada requisição e libera uma nova
/// só quando há menos de maxRequestsPerMinute inícios no último minuto.
/// </summary>
public class RateLimiterService : IRateLimiter
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _starts = new();
    private readonly ILogger<RateLimiterService> _logger;

    public RateLimiterService(ILogger<RateLimiterService> logger)
    {
        _logger = logger;
    }

    public async Task WaitForSlotAsync(string key, int maxRequestsPerMinute, CancellationToken cancellationToken = default)
    {
        var starts = _starts.GetOrAdd(key, _ => new Queue<DateTime>());
        while (true)
        {
            TimeSpan delay;
            lock (starts)
            {
                var now = DateTime.UtcNow;
                while (starts.Count > 0 && now - starts.Peek() >= Window)
                {
                    starts.Dequeue();
                }

                if (starts.Count < maxRequestsPerMinute)
                {
                    starts.Enqueue(now);
                    return;
                }

                // A vaga abre quando o início mais antigo sai da janela.
                delay = starts.Peek() + Window - now;
            }

            _logger.LogDebug("Limite de {Max} requisições por minuto atingido para {Key}; aguardando {Delay}ms",
                maxRequestsPerMinute, key, (int)delay.TotalMilliseconds);
            await Task.Delay(delay, cancellationToken);
        }
    }
}
