/*
 * Calls the four /api/database jobs over HTTP on each server, using connection settings from
 * DatabaseSchemaFixture, and checks the b_emp and b_dept objects of the test schema. Ok serializes
 * an anonymous request, requires status 200 and returns the body, because job failures are
 * reported inside it. Error turns that body into null on success or into the error text. The later
 * tests cover a bad query, a second MySQL statement, a missing or unreachable engine, and requests
 * lacking required fields, which, unlike the rest, get status 400.
 */
using System.Net;
using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Tests.Database;

namespace MeasureApi.Tests.Http;

/// <summary>
/// The four /api/database jobs over HTTP on each server running here; then the error paths.
/// </summary>
[Collection("MeasureApi")]
public class DatabaseEndpointsTests : IClassFixture<DatabaseSchemaFixture>
{
    private readonly MeasureApiFactory _api;

    public DatabaseEndpointsTests(MeasureApiFactory api) => _api = api;

    private async Task<JsonElement> Ok(string job, object body)
    {
        var (status, answer) = await _api.PostAsync("/api/database/" + job, JsonSerializer.Serialize(body));
        Assert.Equal(HttpStatusCode.OK, status);
        return answer;
    }

    private static string? Error(JsonElement answer) =>
        answer.GetProperty("success").GetBoolean() ? null : answer.GetProperty("error").GetString();

    [Theory]
    [InlineData("pg")]
    [InlineData("mysql")]
    [InlineData("firebird")]
    [InlineData("odbc")]
    public async Task TestConnection_succeeds(string server)
    {
        var answer = await Ok("test-connection", new { settings = DatabaseSchemaFixture.Settings(server) });
        Assert.Null(Error(answer));
    }

    [Theory]
    [InlineData("pg")]
    [InlineData("mysql")]
    [InlineData("firebird")]
    [InlineData("odbc")]
    public async Task ExecutePaginatedQuery_returns_the_second_page_with_replacements_applied(string server)
    {
        // {{dept}} is a literal in an ordinary string here, and the replacement swaps it for 1,
        // leaving the four employees of department 1. Page 2 of size 2 then holds ids 3 and 4,
        // while totalRowCount still counts all four matches.
        var answer = await Ok("execute-paginated-query", new
        {
            settings = DatabaseSchemaFixture.Settings(server),
            query = "SELECT id, name FROM b_emp WHERE dept_id = {{dept}} ORDER BY id",
            queryReplacements = new Dictionary<string, string> { ["{{dept}}"] = "1" },
            pageNumber = 2, pageSize = 2
        });

        Assert.Null(Error(answer));
        Assert.Equal(4, answer.GetProperty("totalRowCount").GetInt32());
        Assert.Equal(new long[] { 3, 4 }, answer.GetProperty("rows").EnumerateArray().Select(r => r[0].GetInt64()));
        // Names are lowercased because servers differ in the case they return; Firebird, for one,
        // keeps unquoted names in upper case.
        Assert.Equal(new[] { "id", "name" }, answer.GetProperty("fields").EnumerateArray().Select(f => f.GetString()!.ToLowerInvariant()));
        Assert.Equal(new[] { "number", "string" }, answer.GetProperty("columnDefinitions").EnumerateArray().Select(c => c.GetProperty("dataTypeName").GetString()));
    }

    /// <summary>
    /// Each server lists the objects under its own schema name. ODBC has no case here.
    /// </summary>
    [Theory]
    [InlineData("pg", "public")]
    [InlineData("mysql", "measure_test")]
    [InlineData("firebird", "SYSDBA")]
    public async Task GetStructure_lists_tables_and_views_by_schema(string server, string schema)
    {
        var answer = await Ok("get-structure", new { settings = DatabaseSchemaFixture.Settings(server) });

        Assert.Null(Error(answer));
        // Single fails the test if the schema appears zero times or more than once. The dictionary
        // maps each lowercased name to its object type.
        var objects = answer.GetProperty("schemas").EnumerateArray().Single(s => s.GetProperty("schemaName").GetString() == schema)
            .GetProperty("tables").EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString()!.ToLowerInvariant(), t => t.GetProperty("objectType").GetString());
        Assert.Equal("TABLE", objects["b_emp"]);
        Assert.Equal("VIEW", objects["b_emp_v"]);
    }

    /// <summary>
    /// Firebird needs the table name in upper case, as it stores unquoted names.
    /// </summary>
    [Theory]
    [InlineData("pg", "public", "b_emp")]
    [InlineData("mysql", "measure_test", "b_emp")]
    [InlineData("firebird", "SYSDBA", "B_EMP")]
    public async Task GetTableColumns_returns_columns_and_foreign_keys(string server, string schema, string table)
    {
        var answer = await Ok("get-table-columns", new { settings = DatabaseSchemaFixture.Settings(server), schemaName = schema, tableName = table });

        Assert.Null(Error(answer));
        var columns = answer.GetProperty("columns").EnumerateArray().ToList();
        // Of reads one property from every column in order, so each assertion below checks all
        // four columns by position.
        IEnumerable<T> Of<T>(string name, Func<JsonElement, T> get) => columns.Select(c => get(c.GetProperty(name)));
        Assert.Equal(new[] { "id", "name", "dept_id", "salary" }, Of("name", e => e.GetString()!.ToLowerInvariant()));
        Assert.Equal(new[] { 1, 2, 3, 4 }, Of("ordinalPosition", e => e.GetInt32()));
        // Only id is a primary key. Only dept_id and salary allow null, which fits e2's null
        // salary in the cube tests.
        Assert.Equal(new[] { true, false, false, false }, Of("isPrimaryKey", e => e.GetBoolean()));
        Assert.Equal(new[] { false, false, true, true }, Of("nullable", e => e.GetBoolean()));
        Assert.Equal("nome", columns[1].GetProperty("description").GetString());
        Assert.StartsWith("int", columns[0].GetProperty("dataType").GetString(), StringComparison.OrdinalIgnoreCase);
        // Assert.Single requires exactly one foreign key, which is printed as table.column ->
        // table.column and lowercased before comparing.
        var fk = Assert.Single(answer.GetProperty("foreignKeys").EnumerateArray().ToList());
        string F(string name) => fk.GetProperty(name).GetString()!;
        Assert.Equal("b_emp.dept_id -> b_dept.id", $"{F("fkTable")}.{F("fkColumn")} -> {F("pkTable")}.{F("pkColumn")}".ToLowerInvariant());
    }

    [Fact]
    public async Task Bad_query_reports_the_server_error_at_its_line_and_column()
    {
        var answer = await Ok("execute-paginated-query", new { settings = DatabaseSchemaFixture.Settings("pg"), query = "SELECT id,\n  nope FROM b_emp" });

        Assert.Contains("nope", Error(answer));
        Assert.EndsWith("(linha 2, coluna 3)", Error(answer));
    }

    [Fact]
    public async Task MySql_query_runs_as_one_statement()
    {
        // Two statements joined by a semicolon must be refused rather than run one after the
        // other. Only a failure is required, not its text.
        var answer = await Ok("execute-paginated-query", new { settings = DatabaseSchemaFixture.Settings("mysql"), query = "SET SESSION TRANSACTION READ WRITE; SELECT id FROM b_dept" });

        Assert.NotNull(Error(answer));
    }

    [Fact]
    public async Task Missing_database_type_is_reported_as_not_supported()
    {
        // Settings returns a mutable object, so its type can be cleared before the request is
        // sent.
        var settings = DatabaseSchemaFixture.Settings("pg");
        settings.DatabaseType = null;

        var answer = await Ok("test-connection", new { settings });

        Assert.Equal("Tipo de banco de dados não suportado: não informado", Error(answer));
    }

    /// <summary>
    /// No server for these engines runs here, so each connection attempt must fail with that
    /// engine's own error, matched by the given fragment.
    /// </summary>
    [Theory]
    [InlineData(DatabaseType.SQLServer, "Erro SQL Server")]
    [InlineData(DatabaseType.OracleDB, "TNS")]
    [InlineData(DatabaseType.SAPHANA, "Erro ao conectar ao SAP HANA")]
    public async Task Engine_without_a_server_here_ends_in_its_own_connection_error(DatabaseType type, string expected)
    {
        // The SAP HANA engine looks for HDBDOTNETCORE before it opens a connection through the stand-in.
        Environment.SetEnvironmentVariable("HDBDOTNETCORE", AppContext.BaseDirectory);

        var answer = await Ok("test-connection", new
        {
            settings = new DbConnectionSettings { DatabaseType = type, Host = "127.0.0.1", Port = 1, Database = "measure", Username = "measure", Password = "measure" }
        });

        Assert.Contains(expected, Error(answer));
    }

    [Theory]
    [InlineData("execute-paginated-query", "Query SQL não fornecida")]
    [InlineData("get-table-columns", "SchemaName e TableName são obrigatórios")]
    public async Task Missing_query_or_table_is_a_bad_request(string job, string expected)
    {
        // The body carries only settings and schemaName, so the query job lacks its query and the
        // columns job lacks tableName. Both answer 400 instead of the 200 required by Ok.
        var (status, answer) = await _api.PostAsync("/api/database/" + job, JsonSerializer.Serialize(new { settings = DatabaseSchemaFixture.Settings("pg"), schemaName = "public" }));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(expected, answer.GetProperty("error").GetString());
    }
}
