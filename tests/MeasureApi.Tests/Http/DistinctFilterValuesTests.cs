/*
 * Posts cubes from several sources to the distinct filter values endpoint and reads back value and
 * label pairs. The database case first fills a k_venda table directly through the provider's own
 * connection. The LocalFile case writes a CSV to a temporary directory, and the API case reuses
 * ApiCubeTests.Cube against the loopback server. Pairs checks success and turns every value into
 * text, so numeric and string values compare alike.
 */
using System.Data.Common;
using System.Net;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using MySql.Data.MySqlClient;
using MeasureApi.Tests.Api;
using Npgsql;

namespace MeasureApi.Tests.Http;

/// <summary>
/// /api/cubeprocessor/get-distinct-filter-values on database cubes (PostgreSQL, MariaDB, Firebird), a LocalFile
/// cube, an API cube's nested path, and a request missing a field.
/// </summary>
[Collection("MeasureApi")]
public class DistinctFilterValuesTests(MeasureApiFactory api, LoopbackApi server) : IClassFixture<LoopbackApi>
{
    /// <summary>
    /// This constant hides System.IO.Path inside the class, which is why the CSV path below is
    /// built through the full System.IO name.
    /// </summary>
    private const string Path = "/api/cubeprocessor/get-distinct-filter-values";

    private static List<(string Value, string Label)> Pairs(JsonElement body)
    {
        Assert.True(body.GetProperty("success").GetBoolean(), body.ToString());
        return body.GetProperty("data").EnumerateArray()
            .Select(p => (p.GetProperty("value").ToString(), p.GetProperty("label").GetString()!)).ToList();
    }

    /// <summary>
    /// k_venda holds 600 rows, each of 200 codes three times in a row with its name: the answer stops
    /// at 100 pairs (the first 200 rows hold only 67 codes).
    /// Unpooled: MySqlDatabaseEngine leaves its pooled sessions read-only, which DatabaseSchemaFixture
    /// would then draw.
    /// </summary>
    [Theory]
    [InlineData("PostgreSQL", 5432)]
    [InlineData("MySQL", 3306)]
    [InlineData("Firebird", 3050)]
    public async Task DatabaseCube_GivesTheDistinctCodeNamePairs(string type, int port)
    {
        // Firebird uses its own connection-string syntax and database file path. PostgreSQL and
        // MySQL share one string with pooling switched off.
        var cs = type == "Firebird"
            ? "DataSource=127.0.0.1;Port=3050;Database=/var/lib/firebird/3.0/data/measure_test.fdb;User=SYSDBA;Password=masterkey"
            : $"Server=127.0.0.1;Port={port};Database=measure_test;User ID=measure;Password=measure;Pooling=false";
        using (DbConnection connection = type switch { "MySQL" => new MySqlConnection(cs), "Firebird" => new FbConnection(cs), _ => new NpgsqlConnection(cs) })
        {
            connection.Open();
            // Integer division i / 3 gives each code three rows in a row; for example, i = 0, 1
            // and 2 all insert (0, 'N0'), so 600 rows hold codes 0 to 199. Firebird recreates the
            // table and inserts in a loop inside EXECUTE BLOCK, while the others drop, create and
            // insert every row in one statement.
            foreach (var sql in type == "Firebird"
                ? new[] { "RECREATE TABLE k_venda (codigo INT, nome VARCHAR(10))",
                    "EXECUTE BLOCK AS DECLARE i INT = 0; BEGIN WHILE (i < 600) DO BEGIN INSERT INTO k_venda VALUES (:i / 3, 'N' || (:i / 3)); i = i + 1; END END" }
                : new[] { "DROP TABLE IF EXISTS k_venda", "CREATE TABLE k_venda (codigo INT, nome VARCHAR(10))",
                    "INSERT INTO k_venda VALUES " + string.Join(",", Enumerable.Range(0, 600).Select(i => $"({i / 3}, 'N{i / 3}')")) })
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        // The cube and profile ids come from the port, so each server has its own. The connection
        // string is placed into the JSON unescaped, which works because it contains no quote or
        // backslash.
        var (status, body) = await api.PostAsync(Path, $$"""
            {"cube": {"id": {{port}}, "name": "Vendas", "query": "SELECT codigo, nome FROM k_venda ORDER BY codigo;"},
             "profile": {"id": "k{{port}}", "connectionType": "Database", "dbConnectionSettings": {"databaseType": "{{type}}", "connectionString": "{{cs}}"} },
             "valueField": "codigo", "labelField": "nome"}
            """);

        Assert.Equal(HttpStatusCode.OK, status);
        var pairs = Pairs(body);
        // The answer stops at 100 pairs, none repeated, and each label matches its own code, so no
        // row was paired with another code's name.
        Assert.Equal(100, pairs.Count);
        Assert.Equal(100, pairs.Select(p => p.Value).Distinct().Count());
        Assert.All(pairs, p => Assert.Equal("N" + p.Value, p.Label));
    }

    [Fact]
    public async Task LocalFileCube_GivesTheDistinctPairsOfTheRows()
    {
        var dir = Directory.CreateTempSubdirectory("k_distinct_").FullName;
        var csv = System.IO.Path.Combine(dir, "vendas.csv");
        // Code 1 with Ana appears twice, so three rows give two pairs, in first-seen order. Valor
        // is in the file but is not a cube field.
        File.WriteAllText(csv, "Código;Cliente;Valor\n1;Ana;10\n2;Bia;5\n1;Ana;7\n");
        try
        {
            var (_, body) = await api.PostAsync(Path, $$"""
                {"cube": {"id": 1, "name": "Vendas", "generalBusinessIntegratorCubeFields": [
                   {"id": "1", "name": "Código", "isSelected": true, "fieldValueType": "Text"},
                   {"id": "2", "name": "Cliente", "isSelected": true, "fieldValueType": "Text"}]},
                 "profile": {"id": "k1", "connectionType": "LocalFile", "localFileConnectionSettings": {"filePath": {{JsonSerializer.Serialize(csv)}}, "fileType": "csv"} },
                 "valueField": "Código", "labelField": "Cliente"}
                """);

            Assert.Equal([("1", "Ana"), ("2", "Bia")], Pairs(body));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task ApiCube_FollowsNestedPaths()
    {
        var cube = ApiCubeTests.Cube(server.BaseUrl, "\"urlPath\":\"/open?bare=1\"");
        // Cuts the closing brace of the request object to add valueField and labelField at its top
        // level. The two spellings, info > city and info.city, must reach the same nested value,
        // and only one row has a city, so one pair comes back.
        var (_, body) = await api.PostAsync(Path, cube[..cube.LastIndexOf('}')] + ",\"valueField\":\"info > city\",\"labelField\":\"info.city\"}");

        Assert.Equal([("Rio", "Rio")], Pairs(body));
    }

    [Fact]
    public async Task MissingLabelField_IsRefused()
    {
        // labelField is missing, and the refusal comes back in the body with success false.
        var (_, body) = await api.PostAsync(Path, """
            {"cube": {"id": 1, "name": "x"}, "profile": {"connectionType": "LocalFile"}, "valueField": "codigo"}
            """);

        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("ValueField e LabelField são obrigatórios", body.GetProperty("error").GetString());
    }
}
