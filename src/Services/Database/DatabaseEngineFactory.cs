using MeasureApi.Models;
using MeasureApi.Services.Database.Engines;

namespace MeasureApi.Services.Database;

/// <summary>
/// Escolhe a engine registrada no contêiner para o tipo de banco das configurações.
/// </summary>
public static class DatabaseEngineFactory
{
    /// <summary>
    /// Engine do tipo informado; tipo nulo ou desconhecido lança NotSupportedException.
    /// </summary>
    public static IDatabaseEngine Get(DatabaseType? databaseType, IServiceProvider serviceProvider)
    {
        return databaseType switch
        {
            DatabaseType.PostgreSQL => serviceProvider.GetRequiredService<PostgresDatabaseEngine>(),
            DatabaseType.MySQL => serviceProvider.GetRequiredService<MySqlDatabaseEngine>(),
            DatabaseType.SQLServer => serviceProvider.GetRequiredService<SqlServerDatabaseEngine>(),
            DatabaseType.OracleDB => serviceProvider.GetRequiredService<OracleDatabaseEngine>(),
            DatabaseType.Odbc => serviceProvider.GetRequiredService<OdbcDatabaseEngine>(),
            DatabaseType.Firebird => serviceProvider.GetRequiredService<FirebirdDatabaseEngine>(),
            DatabaseType.SAPHANA => serviceProvider.GetRequiredService<SapHanaDatabaseEngine>(),
            _ => throw new NotSupportedException($"Tipo de banco de dados não suportado: {databaseType?.ToString() ?? "não informado"}")
        };
    }
}
