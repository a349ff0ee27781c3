/*
 * Checks how NestedPathNavigator resolves a path against one row that mixes dictionaries, lists
 * and a parsed JsonElement. Each expected string is the found values joined with "|", so an empty
 * string means nothing was found. A second test pins which inputs ToList and IsArray treat as
 * collections.
 */
using System.Text.Json;
using MeasureApi.Services.Processing;

namespace MeasureApi.Tests.Processing;

public class NestedPathNavigatorTests
{
    /// <summary>
    /// Built fresh on each call. The null price and the null tag let the cases show that nulls are
    /// dropped, and the json key holds a JsonElement rather than dictionaries.
    /// </summary>
    private static Dictionary<string, object?> Row() => new()
    {
        ["Items"] = new List<object?>
        {
            new Dictionary<string, object?> { ["Price"] = 10, ["Tags"] = new List<object?> { "a", null } },
            new Dictionary<string, object?> { ["Price"] = null, ["Tags"] = new List<object?> { "b" } },
            new Dictionary<string, object?> { ["Price"] = 30 },
        },
        ["ProjectTasks"] = new List<object?>
        {
            new Dictionary<string, object?> { ["IsCompleted"] = true },
            new Dictionary<string, object?> { ["IsCompleted"] = false },
        },
        ["cliente_nome"] = "Ana",
        ["valor_total"] = 5,
        ["json"] = JsonDocument.Parse("""{"Pedidos": [{"Total": 1.5}, {"Total": null}, {"Total": 2}]}""").RootElement,
    };

    /// <summary>
    /// Segments split on "." or "&gt;" and match case-insensitively, and "Cliente.Nome" or "Valor
    /// Total" reaches the underscore keys. A numeric segment indexes a list, and an out-of-range
    /// index or an unknown name yields nothing.
    /// </summary>
    [Theory]
    [InlineData("Items.Price", "10|30")]
    [InlineData("items > price", "10|30")]
    [InlineData("Items.Tags", "a|b")]
    [InlineData("ProjectTasks.0.IsCompleted", "True")]
    [InlineData("ProjectTasks.5.IsCompleted", "")]
    [InlineData("Cliente.Nome", "Ana")]
    [InlineData("Valor Total", "5")]
    [InlineData("json.pedidos.Total", "1.5|2")]
    [InlineData("Items.Inexistente", "")]
    public void GetValues_WalksDictionariesListsAndJson_DroppingNulls(string path, string expected)
    {
        var values = NestedPathNavigator.GetValues(Row(), path);

        // string.Join calls ToString on each value, so true prints as "True" and the JSON number
        // as its raw text "1.5".
        Assert.Equal(expected, string.Join("|", values));
    }

    [Fact]
    public void ToListAndIsArray_TreatTextAndDictionariesAsSingleValues()
    {
        Assert.Equal(new object?[] { 1, 2 }, NestedPathNavigator.ToList(new[] { 1, 2 }));
        Assert.Single(NestedPathNavigator.ToList("abc"));
        Assert.Single(NestedPathNavigator.ToList(new Dictionary<string, object?> { ["a"] = 1, ["b"] = 2 }));
        Assert.True(NestedPathNavigator.IsArray(JsonDocument.Parse("[1]").RootElement));
        Assert.False(NestedPathNavigator.IsArray("abc"));
    }
}
