/*
 * Runs one employee cube against each database server through the process endpoint. It checks the
 * rows, the calculated Bonus field and the monthly measure grouped by department. On PostgreSQL it
 * also joins a second cube read from a semicolon-separated CSV in a temporary directory, and
 * checks the cache over three calls. Cube builds the request JSON, Process posts it and fails
 * unless the answer is a successful 200, and DatabaseSchemaFixture supplies the per-server
 * connection settings.
 */
using System.Net;
using System.Text.Json;
using MeasureApi.Tests.Database;

namespace MeasureApi.Tests.Http;

/// <summary>
/// Database cubes through /api/cubeprocessor/process on each server running here; on PostgreSQL
/// also a related LocalFile cube joined in, and the cache.
/// </summary>
[Collection("MeasureApi")]
public class DatabaseCubeTests : IClassFixture<DatabaseSchemaFixture>, IDisposable
{
    private readonly MeasureApiFactory _api;
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory and CSV, which
    /// Dispose removes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("b_cube_").FullName;

    public DatabaseCubeTests(MeasureApiFactory api)
    {
        _api = api;
        // Codigo 1 is Vendas and Codigo 2 is Compras. The related field joins dept_id to Codigo.
        File.WriteAllText(Path.Combine(_dir, "departamentos.csv"), "Codigo;Nome\n1;Vendas\n2;Compras\n");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Employees with a calculated bonus and its monthly sum by department; with a related cube,
    /// the field Departamento receives the csv's department of the row's dept_id.
    /// </summary>
    private string Cube(string server, string profileId, bool forceRefresh, bool related) => $$"""
        {
          "cube": {
            "id": 40, "name": "Funcionarios",
            "query": "SELECT id, name, dept_id, salary, CAST('2024-01-05' AS DATE) AS dia FROM b_emp ORDER BY id",
            "generalBusinessIntegratorCubeFields": [
              {"id": "1", "name": "id", "isSelected": true, "fieldValueType": "Number"},
              {"id": "2", "name": "name", "isSelected": true},
              {"id": "3", "name": "dept_id", "isSelected": true, "fieldValueType": "Number"},
              {"id": "4", "name": "salary", "isSelected": true, "fieldValueType": "Number"},
              {"id": "5", "name": "dia", "isSelected": true, "fieldValueType": "Date"},
              {"id": "6", "name": "Bonus", "isSelected": true, "fieldValueType": "Number", "fieldCommonType": "CalculatedField", "formula": "[salary] * 2"}
              {{(related ? """, {"id": "7", "name": "Departamento", "isSelected": true, "relationshipField": {"relatedCubeId": 41, "joinFieldName": "dept_id", "relatedCubeFieldName": "Codigo"}}""" : "")}}
            ],
            "generalBusinessConnectorConfigCustomVariables": [
              {"id": 9, "name": "Bonus", "dataFieldName": "dia", "groupFieldName": "dept_id", "valueFieldName": "Bonus", "aggregationType": 1}
            ]
          },
          "profile": {"id": "{{profileId}}", "connectionType": "Database", "dbConnectionSettings": {{JsonSerializer.Serialize(DatabaseSchemaFixture.Settings(server))}}},
          "cubesWithRelationship": {{(related ? $$"""
            {"departamento": {
              "cube": {"id": 41, "name": "Departamentos", "generalBusinessIntegratorCubeFields": [
                {"id": "1", "name": "Codigo", "isSelected": true, "fieldValueType": "Number"}, {"id": "2", "name": "Nome", "isSelected": true}]},
              "profile": {"id": "dep", "connectionType": "LocalFile", "localFileConnectionSettings": {"filePath": {{JsonSerializer.Serialize(Path.Combine(_dir, "departamentos.csv"))}}, "fileType": "csv"} } } }
            """ : "null")}},
          "options": {"forceRefresh": {{(forceRefresh ? "true" : "false")}}}
        }
        """;

    /// <summary>
    /// Asserting the status and success separately puts the whole answer in the failure message of
    /// whichever check fails.
    /// </summary>
    private async Task<JsonElement> Process(string json)
    {
        var (status, answer) = await _api.PostAsync("/api/cubeprocessor/process", json);
        Assert.True(status == HttpStatusCode.OK, answer.ToString());
        Assert.True(answer.GetProperty("success").GetBoolean(), answer.ToString());
        return answer;
    }

    [Theory]
    [InlineData("pg")]
    [InlineData("mysql")]
    [InlineData("firebird")]
    [InlineData("odbc")]
    public async Task Process_DatabaseCube_GivesSelectedFieldsTheCalculatedFieldAndTheMeasure(string server)
    {
        // Each server gets its own profile id. Bonus is salary times two, so e2's null salary
        // gives a null bonus. The Bonus measure sums by dept_id per month of dia: department 1 is
        // 20 + 60 + 80 = 160 with the null left out, and department 2 is 100. Both fall under
        // 2024-01-01 because every dia is 2024-01-05.
        var answer = await Process(Cube(server, "p" + server, forceRefresh: true, related: false));

        var day = "\"dia\":\"2024-01-05T00:00:00\"";
        // Output keys are lowercased, so Bonus becomes bonus. The DATE column comes back as the
        // same timestamp string on all four servers.
        Assert.Equal($$"""
            [{"id":1,"name":"e1","dept_id":1,"salary":10,{{day}},"bonus":20},{"id":2,"name":"e2","dept_id":1,"salary":null,{{day}},"bonus":null},{"id":3,"name":"e3","dept_id":1,"salary":30,{{day}},"bonus":60},{"id":4,"name":"e4","dept_id":1,"salary":40,{{day}},"bonus":80},{"id":5,"name":"e5","dept_id":2,"salary":50,{{day}},"bonus":100}]
            """, answer.GetProperty("data").GetRawText());
        // measuresData may hold several periods; only the one named Mensal is checked.
        var measure = answer.GetProperty("measuresData").EnumerateArray().First(m => m.GetProperty("period").GetString() == "Mensal");
        Assert.Equal("""{"1":{"2024-01-01":160},"2":{"2024-01-01":100}}""", measure.GetProperty("categories").GetRawText());
    }

    [Fact]
    public async Task Process_JoinsTheRelatedCsvCube_AndAnswersRepeatsFromTheCacheUnlessForcedToRefresh()
    {
        // The first call reads the sources, the identical second call is answered from cache, and
        // the third, forced to refresh, reads them again. Profile id cache is used only by this
        // test.
        foreach (var (forceRefresh, fromCache) in new[] { (false, false), (false, true), (true, false) })
        {
            var answer = await Process(Cube("pg", "cache", forceRefresh, related: true));

            Assert.Equal(fromCache, answer.GetProperty("fromCache").GetBoolean());
            // The related field comes back as a nested object named departamento holding the
            // matched CSV row. The four employees with dept_id 1 get Vendas and e5 gets Compras.
            Assert.Equal(new[] { "Vendas", "Vendas", "Vendas", "Vendas", "Compras" },
                answer.GetProperty("data").EnumerateArray().Select(r => r.GetProperty("departamento").GetProperty("nome").GetString()));
        }
    }
}
