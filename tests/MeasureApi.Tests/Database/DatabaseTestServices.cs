using MeasureApi.Services.Database;
using MeasureApi.Services.Database.Engines;
using MeasureApi.Services.DataFetching;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.Database;

/// <summary>
/// The registrations Program.cs makes for the database service and its engines, for the rule tests
/// and the schema fixture, which need an engine without the HTTP host. ICacheService resolves to
/// null, which DatabaseService accepts.
/// </summary>
internal static class DatabaseTestServices
{
    public static readonly IServiceProvider Provider = Build();

    private static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddMemoryCache();
        services.AddSingleton<ICacheService>(_ => null!);
        services.AddTransient<IDatabaseService, DatabaseService>();
        services.AddTransient<SqlServerDatabaseEngine>();
        services.AddTransient<PostgresDatabaseEngine>();
        services.AddTransient<MySqlDatabaseEngine>();
        services.AddTransient<OracleDatabaseEngine>();
        services.AddTransient<OdbcDatabaseEngine>();
        services.AddTransient<FirebirdDatabaseEngine>();
        services.AddTransient<SapHanaDatabaseEngine>();
        return services.BuildServiceProvider();
    }
}
