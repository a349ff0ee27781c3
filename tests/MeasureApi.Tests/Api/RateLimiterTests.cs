/*
 * Checks the per-key limit of RateLimiterService: with a limit of 2, a third WaitForSlotAsync on
 * key "a" is still pending after 200 ms, key "b" gets a slot within five seconds, and cancelling
 * the token ends the pending wait with OperationCanceledException.
 */
using MeasureApi.Services.RateLimiting;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests.Api;

public class RateLimiterTests
{
    [Fact]
    public async Task CallPastTheLimit_WaitsUntilCancelled_WhileAnotherKeyIsFree()
    {
        var limiter = new RateLimiterService(NullLogger<RateLimiterService>.Instance);
        using var cts = new CancellationTokenSource();
        await limiter.WaitForSlotAsync("a", 2);
        await limiter.WaitForSlotAsync("a", 2);

        var waiting = limiter.WaitForSlotAsync("a", 2, cts.Token);
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted);
        await limiter.WaitForSlotAsync("b", 2).WaitAsync(TimeSpan.FromSeconds(5));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }
}
