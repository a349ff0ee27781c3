/*
 * Deserialises the same JSON with System.Text.Json under web defaults and with Newtonsoft, and
 * checks that both give the same model values. It covers the key/value header list in its array
 * and object forms, and the two database-name keys of DbConnectionSettings.
 */
using MeasureApi.Models;

namespace MeasureApi.Tests.Models;

/// <summary>
/// HTTP reads requests with System.Text.Json and the named pipe with Newtonsoft: the same JSON
/// must give the same object through both.
/// </summary>
public class SerializationTests
{
    /// <summary>
    /// The web defaults give camelCase names and case-insensitive matching.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The first form includes an entry with an empty key, which must be dropped. The third form
    /// has a numeric value that must read as the string "1".
    /// </summary>
    public static TheoryData<string> KeyValueForms => new()
    {
        """{"headers": [{"key": "X-Api", "value": "1"}, {"key": "", "value": "ignorado"}, {"key": "Accept", "value": "json"}]}""",
        """{"headers": {"X-Api": "1", "Accept": "json"}}""",
        """{"headers": [{"key": "X-Api", "value": 1}, {"key": "Accept", "value": "json"}]}""",
    };

    [Theory]
    [MemberData(nameof(KeyValueForms))]
    public void KeyValueList_ArrayAndObjectForms_ReadTheSameThroughBothSerializers(string json)
    {
        var stj = System.Text.Json.JsonSerializer.Deserialize<EndpointPayloadSettingsDto>(json, WebOptions)!;
        var nsj = Newtonsoft.Json.JsonConvert.DeserializeObject<EndpointPayloadSettingsDto>(json)!;

        foreach (var headers in new[] { stj.Headers, nsj.Headers })
        {
            // The expected pairs are in source order with the blank-key entry left out.
            Assert.Equal(new[] { ("X-Api", "1"), ("Accept", "json") }, headers!.Select(h => (h.Key, h.Value)));
        }
    }

    [Theory]
    [InlineData("""{"databaseType": "PostgreSQL", "databaseName": "vendas"}""")]
    [InlineData("""{"databaseType": "PostgreSQL", "database": "vendas"}""")]
    public void DbConnectionSettings_EitherDatabaseKey_FillsBothNamesThroughBothSerializers(string json)
    {
        // Whichever key the JSON uses, both DatabaseName and Database end up set to it.
        var stj = System.Text.Json.JsonSerializer.Deserialize<DbConnectionSettings>(json, WebOptions)!;
        var nsj = Newtonsoft.Json.JsonConvert.DeserializeObject<DbConnectionSettings>(json)!;

        foreach (var settings in new[] { stj, nsj })
        {
            Assert.Equal(DatabaseType.PostgreSQL, settings.DatabaseType);
            Assert.Equal("vendas", settings.DatabaseName);
            Assert.Equal("vendas", settings.Database);
        }
    }

    [Fact]
    public void DbConnectionSettings_BothKeys_KeepTheirOwnValues()
    {
        // When both keys are present, neither value overwrites the other.
        const string json = """{"databaseName": "a", "database": "b"}""";
        var stj = System.Text.Json.JsonSerializer.Deserialize<DbConnectionSettings>(json, WebOptions)!;
        var nsj = Newtonsoft.Json.JsonConvert.DeserializeObject<DbConnectionSettings>(json)!;

        Assert.Equal(("a", "b"), (stj.DatabaseName, stj.Database));
        Assert.Equal(("a", "b"), (nsj.DatabaseName, nsj.Database));
    }
}
