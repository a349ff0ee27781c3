using System.Collections;
using System.Text.Json;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Percorre caminhos aninhados ("Itens.Preco", "Itens > Preco", "Tarefas.0.Concluida") em
/// dicionários, listas e JsonElement.
/// </summary>
public static class NestedPathNavigator
{
    private static readonly char[] Separators = { '.', '>' };

    /// <summary>
    /// Valores encontrados no caminho, sem nulos. O caminho inteiro é tentado antes como uma única
    /// chave achatada (o FieldProcessor grava campos de caminho complexo sob o nome normalizado);
    /// depois cada segmento casa com a chave exata, sem diferenciar maiúsculas ou pelo nome
    /// normalizado. Listas se abrem em qualquer nível e um segmento numérico indexa a lista.
    /// </summary>
    public static List<object?> GetValues(object? source, string path)
    {
        var result = new List<object?>();
        if (source == null || string.IsNullOrWhiteSpace(path)) return result;

        var segments = path.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var current = new List<object?>();
        if (segments.Length > 1) Step(source, path.Trim(), current);
        if (current.Count == 0 || current.All(IsNullValue))
        {
            current = new List<object?> { source };
            foreach (var segment in segments)
            {
                var next = new List<object?>();
                foreach (var value in current) Step(value, segment, next);
                current = next;
            }
        }

        foreach (var value in current) AddFlattened(value, result);
        return result;
    }

    /// <summary>
    /// Itens de uma lista (exceto texto e dicionário); qualquer outro valor vira lista de um item.
    /// </summary>
    public static List<object?> ToList(object? value)
    {
        if (value is JsonElement { ValueKind: JsonValueKind.Array } array) return array.EnumerateArray().Select(e => (object?)e).ToList();
        if (IsArray(value)) return ((IEnumerable)value!).Cast<object?>().ToList();
        return new List<object?> { value };
    }

    /// <summary>
    /// Verdadeiro para listas e arrays JSON; texto e dicionários não contam como lista.
    /// </summary>
    public static bool IsArray(object? value) => value switch
    {
        null or string or IDictionary or IDictionary<string, object?> => false,
        JsonElement element => element.ValueKind == JsonValueKind.Array,
        IEnumerable => true,
        _ => false
    };

    private static void Step(object? value, string segment, List<object?> next)
    {
        if (IsNullValue(value)) return;

        if (IsArray(value))
        {
            var items = ToList(value);
            if (int.TryParse(segment, out var index))
            {
                if (index >= 0 && index < items.Count) next.Add(items[index]);
                return;
            }
            foreach (var item in items) Step(item, segment, next);
            return;
        }

        if (value is IDictionary<string, object?> dict)
        {
            var key = MatchKey(dict.Keys, segment, dict.ContainsKey);
            if (key != null) next.Add(dict[key]);
            return;
        }

        if (value is JsonElement { ValueKind: JsonValueKind.Object } element)
        {
            var names = element.EnumerateObject().Select(p => p.Name).ToList();
            var key = MatchKey(names, segment, names.Contains);
            if (key != null) next.Add(element.GetProperty(key));
        }
    }

    private static string? MatchKey(ICollection<string> keys, string segment, Func<string, bool> contains)
    {
        if (contains(segment)) return segment;
        var key = keys.FirstOrDefault(k => string.Equals(k, segment, StringComparison.OrdinalIgnoreCase));
        if (key != null) return key;
        var normalized = FieldNormalizer.NormalizeFieldName(segment);
        return contains(normalized) ? normalized : keys.FirstOrDefault(k => FieldNormalizer.NormalizeFieldName(k) == normalized);
    }

    private static void AddFlattened(object? value, List<object?> result)
    {
        if (IsNullValue(value)) return;
        if (IsArray(value))
        {
            foreach (var item in ToList(value)) AddFlattened(item, result);
            return;
        }
        result.Add(value);
    }

    private static bool IsNullValue(object? value) =>
        value == null || value is JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined };
}
