using System.Text.RegularExpressions;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Dependências entre campos calculados: um campo depende das referências ${x} e [x] da sua
/// fórmula efetiva, comparadas pelo nome normalizado.
/// </summary>
public static class CircularDependencyDetector
{
    private static readonly Regex ReferencePattern = new(@"\$\{([^}]+)\}|\[([^\]]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Nomes normalizados dos campos que fazem parte de um ciclo (inclusive o que referencia a si mesmo).
    /// </summary>
    public static HashSet<string> DetectCircularDependencies(List<CubeFieldDto> calculatedFields)
    {
        var graph = BuildGraph(calculatedFields);
        var circular = new HashSet<string>();
        foreach (var name in graph.Keys)
        {
            // O campo está em um ciclo quando, seguindo suas dependências, chega de volta a si mesmo.
            var visited = new HashSet<string>();
            var pending = new Stack<string>(graph[name]);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (current == name) { circular.Add(name); break; }
                if (!visited.Add(current) || !graph.TryGetValue(current, out var next)) continue;
                foreach (var dependency in next) pending.Push(dependency);
            }
        }
        return circular;
    }

    /// <summary>
    /// Campos em ordem de avaliação (cada um depois dos campos calculados de que depende), sem os
    /// circulares; campos independentes mantêm a ordem recebida.
    /// </summary>
    public static List<CubeFieldDto> TopologicalSort(List<CubeFieldDto> fields, HashSet<string> circularFields)
    {
        var graph = BuildGraph(fields);
        var byName = new Dictionary<string, CubeFieldDto>();
        foreach (var field in fields) byName.TryAdd(FieldNormalizer.NormalizeFieldName(field.Name), field);

        var sorted = new List<CubeFieldDto>();
        var done = new HashSet<string>(circularFields);
        void Visit(string name)
        {
            if (!byName.ContainsKey(name) || !done.Add(name)) return;
            foreach (var dependency in graph[name]) Visit(dependency);
            sorted.Add(byName[name]);
        }
        foreach (var name in byName.Keys) Visit(name);
        return sorted;
    }

    private static Dictionary<string, List<string>> BuildGraph(List<CubeFieldDto> fields)
    {
        var graph = new Dictionary<string, List<string>>();
        foreach (var field in fields)
        {
            var references = ReferencePattern.Matches(field.GetEffectiveFormula() ?? "")
                .Select(m => FieldNormalizer.NormalizeFieldName(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
            graph.TryAdd(FieldNormalizer.NormalizeFieldName(field.Name), references.Distinct().ToList());
        }
        return graph;
    }
}
