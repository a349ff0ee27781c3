using System.Globalization;
using System.Text;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Normalização única dos nomes de campos: cabeçalhos de arquivos, planilhas e bancos e os nomes
/// configurados nos cubos passam pela mesma regra, para que se encontrem nas linhas.
/// A regra: sem acentos, em minúsculas, e cada sequência de caracteres que não seja letra,
/// dígito ou '_' (espaços, '.', '>', '-', ...) vira um único '_', sem '_' nas pontas.
/// Ex.: "Valor Total" → "valor_total", "Itens > Preço" → "itens_preco", "Items" → "items".
/// </summary>
public static class FieldNormalizer
{
    public static string NormalizeFieldName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        var decomposed = name.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        var pendingSeparator = false;
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;

            if (char.IsLetterOrDigit(c) || c == '_')
            {
                if (pendingSeparator && sb.Length > 0) sb.Append('_');
                pendingSeparator = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                pendingSeparator = true;
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Normaliza uma lista de cabeçalhos: nomes vazios viram "columnN" (N = posição a partir de 1)
    /// e repetidos recebem sufixo, como em <see cref="MakeHeadersUnique"/>.
    /// </summary>
    public static List<string> NormalizeFieldNames(List<string> names)
    {
        var normalized = new List<string>(names.Count);
        for (var i = 0; i < names.Count; i++)
        {
            var name = NormalizeFieldName(names[i]);
            normalized.Add(name.Length > 0 ? name : NormalizeFieldName($"Column{i + 1}"));
        }
        return MakeHeadersUnique(normalized);
    }

    /// <summary>
    /// Mantém a primeira ocorrência de cada nome e acrescenta "_2", "_3"... às seguintes.
    /// </summary>
    public static List<string> MakeHeadersUnique(List<string> headers)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(headers.Count);
        foreach (var header in headers)
        {
            var unique = header;
            for (var n = 2; !used.Add(unique); n++)
            {
                unique = $"{header}_{n}";
            }
            result.Add(unique);
        }
        return result;
    }

    /// <summary>
    /// Chave de um campo configurado (nome simples ou caminho com '.' / '>'): a mesma chave com que
    /// os leitores e o FieldProcessor gravam o campo nas linhas.
    /// </summary>
    public static string NormalizeConfigFieldPath(string? path) => NormalizeFieldName(path);

    /// <summary>
    /// Monta uma linha por registro, com os valores por posição sob o nome do campo. Linhas curtas
    /// são completadas com null; com nomes repetidos, vale o último valor.
    /// </summary>
    public static List<Dictionary<string, object?>> ConvertRowsToDictionaries(List<string> fields, List<List<object?>> rows)
    {
        var result = new List<Dictionary<string, object?>>(rows.Count);
        foreach (var row in rows)
        {
            var dict = new Dictionary<string, object?>(fields.Count);
            for (var i = 0; i < fields.Count; i++)
            {
                dict[fields[i]] = i < row.Count ? row[i] : null;
            }
            result.Add(dict);
        }
        return result;
    }
}
