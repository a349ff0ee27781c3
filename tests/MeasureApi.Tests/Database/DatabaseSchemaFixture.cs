/*
 * A static constructor runs the setup once per process for each of the three servers. For each one
 * it builds the connection string through the same engine the application uses, opens a
 * provider-specific ADO.NET connection and runs every statement of Script in order with
 * ExecuteNonQuery. Settings is also used by other tests and falls back to an ODBC DSN for any name
 * it does not recognise. Script drops the view before the tables and b_emp before b_dept, so that
 * dependents go first. It then recreates and fills the tables.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using MeasureApi.Models;
using MeasureApi.Services.Database;
using MySql.Data.MySqlClient;
using Npgsql;

namespace MeasureApi.Tests.Database;

/// <summary>
/// Creates (drop, then create) b_dept, b_emp (foreign key to b_dept) and the view b_emp_v on the
/// PostgreSQL, MariaDB and Firebird servers that .ci/run starts, once per run; ODBC reads the
/// PostgreSQL ones.
/// </summary>
public sealed class DatabaseSchemaFixture
{
    /// <summary>
    /// A static constructor runs once, on first use of the type; if any statement throws, the type
    /// cannot be initialised and every test using it fails.
    /// </summary>
    static DatabaseSchemaFixture()
    {
        foreach (var server in new[] { "pg", "mysql", "firebird" })
        {
            var settings = Settings(server);
            // The connection string comes from the application's own engine, so the fixture
            // connects with the same settings the engines under test build.
            var cs = DatabaseEngineFactory.Get(settings.DatabaseType, DatabaseTestServices.Provider).BuildConnectionString(settings);
            // Unpooled for MariaDB: MySqlDatabaseEngine leaves its pooled sessions read-only.
            using DbConnection connection = server switch { "pg" => new NpgsqlConnection(cs), "mysql" => new MySqlConnection(cs + ";Pooling=false"), _ => new FbConnection(cs) };
            connection.Open();
            foreach (var sql in Script(server))
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Connection settings of each server running here.
    /// </summary>
    internal static DbConnectionSettings Settings(string server) => server switch
    {
        "pg" => new() { DatabaseType = DatabaseType.PostgreSQL, Host = "127.0.0.1", Port = 5432, Database = "measure_test", Username = "measure", Password = "measure" },
        "mysql" => new() { DatabaseType = DatabaseType.MySQL, Host = "127.0.0.1", Port = 3306, Database = "measure_test", Username = "measure", Password = "measure" },
        "firebird" => new() { DatabaseType = DatabaseType.Firebird, Host = "127.0.0.1", Port = 3050, Database = "/var/lib/firebird/3.0/data/measure_test.fdb", Username = "SYSDBA", Password = "masterkey" },
        _ => new() { DatabaseType = DatabaseType.Odbc, ConnectionString = "DSN=measure_pg", Username = "measure", Password = "measure" },
    };

    private static IEnumerable<string> Script(string server)
    {
        // For Firebird, each drop is guarded by a lookup in RDB$RELATIONS inside one EXECUTE
        // BLOCK. The name is the word after VIEW or TABLE: "TABLE B_EMP" checks B_EMP and then
        // runs DROP TABLE B_EMP.
        var drop = server == "firebird"
            ? new[] { "EXECUTE BLOCK AS BEGIN " + string.Concat(new[] { "VIEW B_EMP_V", "TABLE B_EMP", "TABLE B_DEPT" }.Select(o =>
                $"IF (EXISTS (SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = '{o.Split(' ')[1]}')) THEN EXECUTE STATEMENT 'DROP {o}'; ")) + "END" }
            : new[] { "DROP VIEW IF EXISTS b_emp_v", "DROP TABLE IF EXISTS b_emp", "DROP TABLE IF EXISTS b_dept" };
        // MySQL gets the column comment inline and a no-op SELECT 1 in place of COMMENT ON.
        // Employees 1–4 go to dept 1 and employee 5 to dept 2. Salary is i*10 except for id 2,
        // giving 10, NULL, 30, 40, 50.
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
