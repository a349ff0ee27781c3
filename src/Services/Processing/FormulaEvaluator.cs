using System.Text.Json;
using System.Text.RegularExpressions;
using NCalc;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Avalia a fórmula de um campo calculado sobre uma linha: cada ${Nome} e [Nome] toma o valor da
/// linha sob o nome normalizado e a expressão (aritmética, comparações, funções) é avaliada pelo NCalc.
/// </summary>
public class FormulaEvaluator
{
    private static readonly Regex ReferencePattern = new(@"\$\{([^}]+)\}|\[([^\]]+)\]", RegexOptions.Compiled);

    private readonly ILogger? _logger;

    public FormulaEvaluator(ILogger? logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Verdadeiro com o valor calculado; falso com a mensagem quando a fórmula não pode ser avaliada
    /// (campo inexistente na linha, sintaxe inválida, tipos incompatíveis, resultado não finito).
    /// </summary>
    public bool TryEvaluateFormula(
        string formula,
        Dictionary<string, object?> row,
        out object? value,
        out string? error,
        int rowIndex = 0,
        List<string>? variables = null)
    {
        value = null;
        error = null;

        // As referências viram parâmetros do NCalc com o nome normalizado, ex.: ${Valor Total} → [valor_total].
        var expressionText = ReferencePattern.Replace(formula,
            m => "[" + FieldNormalizer.NormalizeFieldName(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + "]");
        var names = variables ?? ReferencePattern.Matches(formula)
            .Select(m => FieldNormalizer.NormalizeFieldName(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value))
            .ToList();

        try
        {
            var expression = new Expression(expressionText);
            foreach (var name in names)
            {
                if (!row.TryGetValue(name, out var parameter))
                {
                    error = $"Campo '{name}' não encontrado na linha";
                    return false;
                }
                expression.Parameters[name] = parameter is JsonElement element ? FromJson(element) : parameter;
            }

            value = expression.Evaluate();
            if (value is double number && !double.IsFinite(number))
            {
                value = null;
                error = "Resultado não numérico (divisão por zero?)";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Erro ao avaliar fórmula {Formula} na linha {RowIndex}", formula, rowIndex);
            error = $"Erro ao avaliar fórmula: {ex.Message}";
            return false;
        }
    }

    private static object? FromJson(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => element.GetRawText()
    };
}
