using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using MeasureApi.Models;
using MeasureApi.Services.Database;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Npgsql;

namespace MeasureApi.Tests.Database;

/// <summary>
/// Creates (drop, then create) b_dept, b_emp (foreign key to b_dept) and the view b_emp_v on the
/// PostgreSQL, MariaDB and Firebird servers that .ci/run starts; ODBC reads the PostgreSQL ones.
/// </summary>
public sealed class DatabaseSchemaFixture
{
    public DatabaseSchemaFixture()
    {
        foreach (var server in new[] { "pg", "mysql", "firebird" })
        {
            var settings = DatabaseJobsTests.Settings(server);
            var cs = DatabaseEngineFactory.Get(settings.DatabaseType, DatabaseTestServices.Provider).BuildConnectionString(settings);
            using DbConnection connection = server switch { "pg" => new NpgsqlConnection(cs), "mysql" => new MySqlConnection(cs), _ => new FbConnection(cs) };
            connection.Open();
            foreach (var sql in Script(server))
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }

    private static IEnumerable<string> Script(string server)
    {
        var drop = server == "firebird"
            ? new[] { "EXECUTE BLOCK AS BEGIN " + string.Concat(new[] { "VIEW B_EMP_V", "TABLE B_EMP", "TABLE B_DEPT" }.Select(o =>
                $"IF (EXISTS (SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = '{o.Split(' ')[1]}')) THEN EXECUTE STATEMENT 'DROP {o}'; ")) + "END" }
            : new[] { "DROP VIEW IF EXISTS b_emp_v", "DROP TABLE IF EXISTS b_emp", "DROP TABLE IF EXISTS b_dept" };
        return drop.Concat(new[]
        {
            "CREATE TABLE b_dept (id INT NOT NULL PRIMARY KEY, name VARCHAR(20) NOT NULL)",
            $"CREATE TABLE b_emp (id INT NOT NULL PRIMARY KEY, name VARCHAR(50) NOT NULL{(server == "mysql" ? " COMMENT 'nome'" : "")}, dept_id INT, salary NUMERIC(10,2), FOREIGN KEY (dept_id) REFERENCES b_dept (id))",
            server == "mysql" ? "SELECT 1" : "COMMENT ON COLUMN b_emp.name IS 'nome'",
            "CREATE VIEW b_emp_v AS SELECT id, name FROM b_emp",
            "INSERT INTO b_dept VALUES (1, 'a')",
            "INSERT INTO b_dept VALUES (2, 'b')",
        }).Concat(Enumerable.Range(1, 5).Select(i => $"INSERT INTO b_emp VALUES ({i}, 'e{i}', {(i < 5 ? 1 : 2)}, {(i == 2 ? "NULL" : i * 10)})"));
    }
}

/// <summary>
/// The four /api/database jobs through DatabaseService as Program.cs registers it, on each server
/// running here; then the error paths.
/// </summary>
public class DatabaseJobsTests : IClassFixture<DatabaseSchemaFixture>
{
    private static IDatabaseService Service => DatabaseTestServices.Provider.GetRequiredService<IDatabaseService>();

    internal static DbConnectionSettings Settings(string server) => server switch
    {
        "pg" => new() { DatabaseType = DatabaseType.PostgreSQL, Host = "127.0.0.1", Port = 5432, Database = "measure_test", Username = "measure", Password = "measure" },
        "mysql" => new() { DatabaseType = DatabaseType.MySQL, Host = "127.0.0.1", Port = 3306, Database = "measure_test", Username = "measure", Password = "measure" },
        "firebird" => new() { DatabaseType = DatabaseType.Firebird, Host = "127.0.0.1", Port = 3050, Database = "/var/lib/firebird/3.0/data/measure_test.fdb", Username = "SYSDBA", Password = "masterkey" },
        _ => new() { DatabaseType = DatabaseType.Odbc, ConnectionString = "DSN=measure_pg", Username = "measure", Password = "measure" },
    };

    [Theory]
    [InlineData("pg")]
    [InlineData("mysql")]
    [InlineData("firebird")]
    [InlineData("odbc")]
    public async Task TestConnection_succeeds(string server)
    {
        var response = await Service.TestConnectionAsync(Settings(server));
        Assert.True(response.Success, response.Error);
    }

    [Theory]
    [InlineData("pg")]
    [InlineData("mysql")]
    [InlineData("firebird")]
    [InlineData("odbc")]
    public async Task ExecutePaginatedQuery_returns_the_second_page_with_replacements_applied(string server)
    {
        var response = await Service.ExecutePaginatedQueryAsync(Settings(server),
            "SELECT id, name FROM b_emp WHERE dept_id = {{dept}} ORDER BY id", new() { ["{{dept}}"] = "1" }, pageNumber: 2, pageSize: 2);

        Assert.True(response.Success, response.Error);
        Assert.Equal(4, response.TotalRowCount);
        Assert.Equal(new long[] { 3, 4 }, response.Rows.Select(r => Convert.ToInt64(r[0])));
        Assert.Equal(new[] { "id", "name" }, response.Fields.Select(f => f.ToLowerInvariant()));
        Assert.Equal(new[] { "number", "string" }, response.ColumnDefinitions!.Select(c => c.DataTypeName));
    }

    [Theory]
    [InlineData("pg", "public")]
    [InlineData("mysql", "measure_test")]
    [InlineData("firebird", "SYSDBA")]
    public async Task GetStructure_lists_tables_and_views_by_schema(string server, string schema)
    {
        var response = await Service.GetDatabaseStructureAsync(Settings(server));

        Assert.True(response.Success, response.Error);
        var objects = response.Schemas.Single(s => s.SchemaName == schema).Tables.ToDictionary(t => t.Name.ToLowerInvariant(), t => t.ObjectType);
        Assert.Equal("TABLE", objects["b_emp"]);
        Assert.Equal("VIEW", objects["b_emp_v"]);
    }

    [Theory]
    [InlineData("pg", "public", "b_emp")]
    [InlineData("mysql", "measure_test", "b_emp")]
    [InlineData("firebird", "SYSDBA", "B_EMP")]
    public async Task GetTableColumns_returns_columns_and_foreign_keys(string server, string schema, string table)
    {
        var response = await Service.GetTableColumnsAsync(Settings(server), schema, table);

        Assert.True(response.Success, response.Error);
        var columns = response.Columns;
        Assert.Equal(new[] { "id", "name", "dept_id", "salary" }, columns.Select(c => c.Name.ToLowerInvariant()));
        Assert.Equal(new[] { 1, 2, 3, 4 }, columns.Select(c => c.OrdinalPosition));
        Assert.Equal(new[] { true, false, false, false }, columns.Select(c => c.IsPrimaryKey));
        Assert.Equal(new[] { false, false, true, true }, columns.Select(c => c.Nullable));
        Assert.Equal("nome", columns[1].Description);
        Assert.StartsWith("int", columns[0].DataType, StringComparison.OrdinalIgnoreCase);
        var fk = Assert.Single(response.ForeignKeys);
        Assert.Equal("b_emp.dept_id -> b_dept.id", $"{fk.FkTable}.{fk.FkColumn} -> {fk.PkTable}.{fk.PkColumn}".ToLowerInvariant());
    }

    [Fact]
    public async Task Bad_query_reports_the_server_error_at_its_line_and_column()
    {
        var response = await Service.ExecutePaginatedQueryAsync(Settings("pg"), "SELECT id,\n  nope FROM b_emp");

        Assert.False(response.Success);
        Assert.Contains("nope", response.Error);
        Assert.EndsWith("(linha 2, coluna 3)", response.Error);
    }

    [Fact]
    public async Task Missing_database_type_is_reported_as_not_supported()
    {
        var settings = Settings("pg");
        settings.DatabaseType = null;

        var response = await Service.TestConnectionAsync(settings);

        Assert.False(response.Success);
        Assert.Equal("Tipo de banco de dados não suportado: não informado", response.Error);
    }

    [Theory]
    [InlineData(DatabaseType.SQLServer, "Erro SQL Server")]
    [InlineData(DatabaseType.OracleDB, "TNS")]
    [InlineData(DatabaseType.SAPHANA, "Erro ao conectar ao SAP HANA")]
    public async Task Engine_without_a_server_here_ends_in_its_own_connection_error(DatabaseType type, string expected)
    {
        // The SAP HANA engine looks for HDBDOTNETCORE before it opens a connection through the stand-in.
        Environment.SetEnvironmentVariable("HDBDOTNETCORE", AppContext.BaseDirectory);

        var response = await Service.TestConnectionAsync(new DbConnectionSettings
        {
            DatabaseType = type, Host = "127.0.0.1", Port = 1, Database = "measure", Username = "measure", Password = "measure"
        });

        Assert.False(response.Success);
        Assert.Contains(expected, response.Error);
    }
}
