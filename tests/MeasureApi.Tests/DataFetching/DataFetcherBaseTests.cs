/*
 * Tests the caching and failure rules of the data fetcher through DatabaseDataFetcher, backed by a
 * stub IDatabaseService that counts ExecuteQueryAsync calls and returns whatever its Answer
 * delegate yields. Each access to Fetcher builds a new fetcher, but they all share the test's
 * single CacheService. Any cache hit across fetches must therefore come from that shared cache and
 * not from fetcher state. Request builds the same cube and settings every time, with only
 * ForceRefresh changing. The tests expect repeated requests to hit one cache entry. The database
 * call count shows whether a fetch actually reached the database.
 */
using MeasureApi.Models;
using MeasureApi.Services.Database;
using MeasureApi.Services.DataFetching;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests.DataFetching;

/// <summary>
/// The cache rules of BaseDataFetcher, seen through the real DatabaseDataFetcher over a database
/// service that counts its calls.
/// </summary>
public class DataFetcherBaseTests
{
    /// <summary>
    /// Only ExecuteQueryAsync is implemented; the other members throw, so any fetch path that
    /// reached them would fail the test.
    /// </summary>
    private sealed class CountingDatabaseService : IDatabaseService
    {
        public int Calls;
        /// <summary>
        /// Swappable per test; the default answers one successful row with a single "id" field
        /// holding 1.
        /// </summary>
        public Func<DatabaseReadResult> Answer = () => new DatabaseReadResult
        {
            Success = true,
            Fields = new() { "id" },
            Rows = new() { new() { 1 } }
        };

        public Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query,
            Dictionary<string, string>? queryReplacements = null, int? limitDataCount = null)
        {
            Calls++;
            return Task.FromResult(Answer());
        }

        public Task<DatabaseTestConnectionResponse> TestConnectionAsync(DbConnectionSettings settings) => throw new NotImplementedException();
        public Task<DatabaseExecutePaginatedQueryResponse> ExecutePaginatedQueryAsync(DbConnectionSettings settings, string query,
            Dictionary<string, string>? queryReplacements = null, int pageNumber = 1, int pageSize = 10) => throw new NotImplementedException();
        public Task<DatabaseGetStructureResponse> GetDatabaseStructureAsync(DbConnectionSettings settings) => throw new NotImplementedException();
        public Task<DatabaseGetTableColumnsResponse> GetTableColumnsAsync(DbConnectionSettings settings, string schemaName, string tableName) => throw new NotImplementedException();
    }

    private readonly CountingDatabaseService _database = new();
    private readonly CacheService _cache = new(new MemoryCache(new MemoryCacheOptions()));
    /// <summary>
    /// A fresh fetcher on every read of this property, so the cache hits asserted below rest on the
    /// shared _cache alone.
    /// </summary>
    private DatabaseDataFetcher Fetcher => new(_database, NullLogger<DatabaseDataFetcher>.Instance, _cache);

    private static CubeProcessRequest Request(bool forceRefresh = false) => new()
    {
        Cube = new CubeDto { Id = 1, Name = "c", Query = "SELECT 1 AS id" },
        Profile = new ProfileConnectionConfig
        {
            ConnectionType = ConnectionType.Database,
            DbConnectionSettings = new DbConnectionSettings { DatabaseType = DatabaseType.PostgreSQL, Host = "h", Port = 1, Username = "u" }
        },
        Options = new ProcessingOptions { ForceRefresh = forceRefresh }
    };

    [Fact]
    public async Task SecondFetch_IsAnsweredFromTheCache_UnlessForceRefresh()
    {
        var first = await Fetcher.FetchAsync(Request());
        var second = await Fetcher.FetchAsync(Request());
        var forced = await Fetcher.FetchAsync(Request(forceRefresh: true));

        Assert.False(first.FromCache);
        Assert.True(second.FromCache);
        Assert.Equal(first.Rows[0][0], second.Rows[0][0]);
        Assert.False(forced.FromCache);
        // Two calls: the first fetch and the forced one reach the database, while the second is
        // served from the cache.
        Assert.Equal(2, _database.Calls);
    }

    [Fact]
    public async Task FailedFetch_IsNotCached_AndAnExceptionBecomesAFailure()
    {
        _database.Answer = () => new DatabaseReadResult { Success = false, Error = "relation \"x\" does not exist" };
        var failed = await Fetcher.FetchAsync(Request());
        _database.Answer = () => throw new InvalidOperationException("conexão recusada");
        var thrown = await Fetcher.FetchAsync(Request());

        Assert.Equal("relation \"x\" does not exist", failed.Error);
        Assert.False(thrown.Success);
        Assert.Equal("conexão recusada", thrown.Error);
        // Both fetches reach the database, which shows the failed result was never cached; the
        // thrown exception is turned into a result with Success false and the exception message as
        // Error.
        Assert.Equal(2, _database.Calls);
    }

    [Fact]
    public async Task MissingSettingsOrQuery_FailWithoutCallingTheDatabase()
    {
        var noSettings = Request();
        noSettings.Profile.DbConnectionSettings = null;
        var noQuery = Request();
        noQuery.Cube.Query = " ";

        Assert.Equal("Configurações de banco de dados não encontradas", (await Fetcher.FetchAsync(noSettings)).Error);
        Assert.Equal("Query do cubo não informada", (await Fetcher.FetchAsync(noQuery)).Error);
        // A null DbConnectionSettings and a whitespace-only query are each rejected with their own
        // message before any database call, so Calls stays 0.
        Assert.Equal(0, _database.Calls);
    }

    [Fact]
    public async Task Cache_EntryOlderThanTheTtlAsked_IsAbsent_AndReadersGetCopies()
    {
        var stored = new DataFetchResult { Success = true, Fields = new() { "a" }, Rows = new() { new() { new Dictionary<string, object?> { ["x"] = 1 } } } };
        await _cache.SetAsync("k", stored, 60000);
        // Clearing the caller's rows after SetAsync must not reach the cached entry, which shows
        // the cache stores a copy.
        stored.Rows.Clear();

        var read = (await _cache.GetAsync("k", 60000))!;
        ((Dictionary<string, object?>)read.Rows[0][0]!)["x"] = 2;
        // The dictionary changed in the first read must not show up here, so each GetAsync also
        // hands out its own copy; "again" still sees x = 1.
        var again = (await _cache.GetAsync("k", 60000))!;
        await Task.Delay(30);

        Assert.Equal(1, ((Dictionary<string, object?>)again.Rows[0][0]!)["x"]);
        // The ttl is the maximum age the reader accepts: after the 30 ms delay, an entry stored
        // with 60000 counts as absent for a reader asking for 10.
        Assert.Null(await _cache.GetAsync("k", 10));
        await _cache.ClearAsync();
        Assert.Null(await _cache.GetAsync("k", 60000));
    }

    [Fact]
    public void Factory_PicksTheFetcherOfTheConnectionType_OrNull()
    {
        // Only the database fetcher is registered, so Webhook has no match: GetFetcher returns
        // null and HasFetcher returns false.
        var factory = new DataFetcherFactory(new IDataFetcher[] { Fetcher });

        Assert.IsType<DatabaseDataFetcher>(factory.GetFetcher(ConnectionType.Database));
        Assert.Null(factory.GetFetcher(ConnectionType.Webhook));
        Assert.False(factory.HasFetcher(ConnectionType.Webhook));
    }
}
