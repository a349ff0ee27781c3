/*
 * Fixes the normalised key forms: case, accents and separators folding into one snake_case key. It
 * also covers blank names being replaced by their position, repeats made unique by suffixes, and
 * rows turned into dictionaries.
 */
using MeasureApi.Services.Processing;

namespace MeasureApi.Tests.Processing;

public class FieldNormalizerTests
{
    [Theory]
    [InlineData("  Valor Total (R$) ", "valor_total_r")]
    [InlineData("Preço-Unitário", "preco_unitario")]
    [InlineData("Itens > Preço", "itens_preco")]
    [InlineData("Items.Price", "items_price")]
    [InlineData("cod_ID", "cod_id")]
    [InlineData("  ", "")]
    public void NameAndConfigPath_FoldCaseAccentsAndSeparators_ToTheSameKey(string raw, string expected)
    {
        // Both entry points must give the same key for the same raw name.
        Assert.Equal(expected, FieldNormalizer.NormalizeFieldName(raw));
        Assert.Equal(expected, FieldNormalizer.NormalizeConfigFieldPath(raw));
    }

    [Fact]
    public void NormalizeFieldNames_NamesBlanksByPosition_AndMakesRepeatsUnique()
    {
        // The blank name at position 2 becomes column2. The repeats become nome_2 and nome_3, and
        // the original "nome_2", now taken, becomes nome_2_2.
        var names = FieldNormalizer.NormalizeFieldNames(new() { "Nome", "", "nome", "NOME", "nome_2" });

        Assert.Equal(new[] { "nome", "column2", "nome_2", "nome_3", "nome_2_2" }, names);
    }

    [Fact]
    public void ConvertRowsToDictionaries_PadsShortRows_AndLastRepeatWins()
    {
        var rows = FieldNormalizer.ConvertRowsToDictionaries(
            new() { "a", "b", "a" },
            new() { new() { 1, 2, 3 }, new() { 4, 5 } });

        // In the first row the repeated "a" keeps the last value, 3. In the second row the missing
        // third cell pads as null and overwrites the earlier 4.
        Assert.Equal(new Dictionary<string, object?> { ["a"] = 3, ["b"] = 2 }, rows[0]);
        Assert.Equal(new Dictionary<string, object?> { ["a"] = null, ["b"] = 5 }, rows[1]);
    }
}
