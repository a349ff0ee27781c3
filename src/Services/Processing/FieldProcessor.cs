/*
 * Converts raw rows into dictionaries keyed by normalized field names, in two passes per row:
 * regular fields are read from the raw row by path, with fallbacks, and then calculated fields are
 * evaluated in dependency order over the values already filled in. GetOrUpdateContext turns the
 * field list into a prepared context that is cached across calls and only read during processing.
 * ProcessRows runs the rows in parallel, and each row writes only its own output slot. Formula
 * errors go into a shared bag, with a shared counter that caps how many are reported; ProcessRow
 * is a one-row wrapper over ProcessRows.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Processador de campos calculados
/// 
/// Arquitetura de dois passos:
/// 1. Extrai campos regulares
/// 2. Calcula campos calculados usando dados já extraídos
/// 
/// Processamento Paralelo
/// - Utiliza Parallel.For para processar linhas em múltiplas threads
/// </summary>
public class FieldProcessor : IFieldProcessor
{
    /// <summary>
    /// Captures the text between "${" and "}"; with the bracket pattern, "${ Preço } * [Qtd]"
    /// yields "Preço" (after trimming) and "Qtd".
    /// </summary>
    private static readonly Regex DollarBraceVariablePattern = new Regex(@"\$\{([^}]+)\}", RegexOptions.Compiled);
    private static readonly Regex BracketVariablePattern = new Regex(@"\[([^\]]+)\]", RegexOptions.Compiled);

    private readonly ILogger<FieldProcessor> _logger;
    /// <summary>
    /// A single instance is shared by every row of a parallel batch, so it is called from several
    /// threads at once.
    /// </summary>
    private readonly FormulaEvaluator _formulaEvaluator;
    
    // Cache de contexto
    /// <summary>
    /// Último contexto montado, com a chave dos campos de que saiu; chave e contexto são trocados
    /// juntos numa única referência, então chamadas concorrentes nunca misturam um com o outro.
    /// </summary>
    private PreparedBatchContext? _cachedContext;

    /// <summary>
    /// Estrutura super leve para processamento rápido
    /// </summary>
    private readonly struct FastField
    {
        public readonly string NormalizedName;
        public readonly CubeFieldDto OriginalField;
        public readonly string Path;
        public readonly string? Formula;
        public readonly List<string>? FormulaVariables;
        /// <summary>
        /// Target type for FieldValueConverter.ConvertValue; null leaves the value unchanged.
        /// </summary>
        public readonly FieldValueType? Type;
        
        // Otimização: Pré-calculado
        public readonly string? FallbackKey;
        public readonly string? FallbackSubPath;
        /// <summary>
        /// When true, the value is stored as a list even if only one match is found.
        /// </summary>
        public readonly bool IsComplexPath;

        /// <summary>
        /// For a path such as "Itens &gt; Preço", the split gives ["Itens", "Preço"]. If the
        /// normalized "Itens" differs from the normalized whole name, the value is also looked up
        /// under that part plus "nodes", with sub-path "Preço".
        /// </summary>
        public FastField(CubeFieldDto field, string normalizedName, string? formula = null, List<string>? variables = null)
        {
            OriginalField = field;
            NormalizedName = normalizedName;
            Type = field.FieldValueType;
            Formula = formula;
            FormulaVariables = variables;
            Path = field.Name ?? "";
            
            FallbackKey = null;
            FallbackSubPath = null;
            IsComplexPath = false;

            if (!string.IsNullOrEmpty(Path))
            {
                // A "nodes" test is case-insensitive, so "Nodes.x" also counts as complex.
                if (Path.Contains('>') || Path.Contains("nodes", StringComparison.OrdinalIgnoreCase) || Path.Contains('['))
                {
                    IsComplexPath = true;
                }

                // Splits on both '.' and '>', trims each part and drops empty parts, so "a >> b."
                // gives ["a", "b"].
                var parts = Path.Split(new[] { '.', '>' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(s => s.Trim())
                               .ToArray();

                if (parts.Length > 0)
                {
                    var firstPart = FieldNormalizer.NormalizeFieldName(parts[0]);
                    // For a one-segment name with no surrounding spaces, both sides come from the
                    // same input, so no fallback is set.
                    if (firstPart != normalizedName)
                    {
                        FallbackKey = firstPart + "nodes";
                        if (parts.Length > 1)
                        {
                            FallbackSubPath = string.Join(".", parts.Skip(1));
                        }
                        IsComplexPath = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Built once per distinct field list and then only read by the row threads, so it needs no
    /// locking.
    /// </summary>
    private class PreparedBatchContext
    {
        public string Key { get; set; } = string.Empty;
        public FastField[] RegularFields { get; set; } = Array.Empty<FastField>();
        public FastField[] SortedCalculatedFields { get; set; } = Array.Empty<FastField>();
        /// <summary>
        /// Compared against NormalizedName and written straight into rows as keys, so these names
        /// must use the same form.
        /// </summary>
        public HashSet<string> CircularFields { get; set; } = new();
    }

    /// <summary>
    /// The evaluator logs through this processor's logger.
    /// </summary>
    public FieldProcessor(ILogger<FieldProcessor> logger)
    {
        _logger = logger;
        _formulaEvaluator = new FormulaEvaluator(logger);
    }

    /// <summary>
    /// Caps the errors reported by one ProcessRows call; rows are still fully processed past the
    /// cap.
    /// </summary>
    private const int MaxFormulaErrors = 5000;

    /// <summary>
    /// Null or empty rows return an empty result before the field list is read. Otherwise output
    /// row i always comes from input row i.
    /// </summary>
    public RowsProcessResult ProcessRows(List<Dictionary<string, object?>> rows, List<CubeFieldDto> fields)
    {
        if (rows == null || rows.Count == 0)
        {
            return new RowsProcessResult { Rows = new List<Dictionary<string, object?>>(), Errors = new List<FormulaErrorDto>() };
        }

        // The context is reused when the field list has the same key, so per-row work only reads
        // precomputed arrays.
        var context = GetOrUpdateContext(fields);
        // An array indexed by row lets threads write without locks and keeps the input order.
        var processedRows = new Dictionary<string, object?>[rows.Count];
        var errorBag = new ConcurrentBag<FormulaErrorDto>();
        // Counts the errors rows have committed, updated with Interlocked; it can exceed
        // MaxFormulaErrors.
        int errorCount = 0;

        // Processamento Paralelo usando Parallel.For (mais estável que Parallel.ForEach para listas indexadas)
        System.Threading.Tasks.Parallel.For(0, rows.Count, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
        {
            var row = rows[i];
            // Alocação inicial do dicionário
            var newRow = new Dictionary<string, object?>(context.RegularFields.Length + context.SortedCalculatedFields.Length);
            // Errors are kept per row and merged once at the end, so threads only touch the shared
            // counter once per row.
            var localErrors = new List<FormulaErrorDto>();

            // 1. Processar Campos Regulares
            foreach (ref readonly var field in context.RegularFields.AsSpan())
            {
                // Returns every value matching the path; an empty list means the path found
                // nothing.
                var rawValues = NestedPathNavigator.GetValues(row, field.Path);
                
                // Fallbacks rápidos
                if (rawValues.Count == 0)
                {
                    // First fallback: read the sub-path from the value under FallbackKey, or the
                    // whole value as a list when there is no sub-path.
                    if (field.FallbackKey != null && row.TryGetValue(field.FallbackKey, out var fallbackValue) && fallbackValue != null)
                    {
                         if (field.FallbackSubPath != null)
                            rawValues = NestedPathNavigator.GetValues(fallbackValue, field.FallbackSubPath);
                         else
                            rawValues = NestedPathNavigator.ToList(fallbackValue);
                    }
                    
                    // Second fallback: a value already stored under the normalized name.
                    if (rawValues.Count == 0 && row.TryGetValue(field.NormalizedName, out var directValue) && directValue != null)
                    {
                        rawValues = NestedPathNavigator.ToList(directValue);
                    }
                }

                object? result = null;
                // When nothing is found, the result stays null.
                if (rawValues.Count > 0)
                {
                    // One match on a plain path is converted to the field type. One match on a
                    // complex path, or several matches, are kept as the unconverted list.
                    bool mustBeList = field.IsComplexPath || rawValues.Count > 1;

                    if (rawValues.Count == 1 && !mustBeList)
                    {
                        result = FieldValueConverter.ConvertValue(rawValues[0], field.Type);
                    }
                    else
                    {
                        result = rawValues;
                    }
                }
                
                // Every regular field gets a key, even when null, so formulas can always find it.
                newRow[field.NormalizedName] = result;
            }

            // 2. Processar Campos Calculados
            if (context.SortedCalculatedFields.Length > 0)
            {
                // Circular fields are set to null in every row, but only one circular error is
                // recorded per row, because after the first one localErrors is no longer empty.
                // Which name it reports follows HashSet order.
                if (context.CircularFields.Count > 0)
                {
                    foreach (var circularField in context.CircularFields)
                    {
                        newRow[circularField] = null;
                        if (localErrors.Count == 0)
                        {
                            localErrors.Add(new FormulaErrorDto { RowIndex = i, FieldName = circularField, Error = "Dependência circular" });
                        }
                    }
                }

                // The topological order puts each field's dependencies first, so their values are
                // already in newRow when the formula runs.
                foreach (ref readonly var calc in context.SortedCalculatedFields.AsSpan())
                {
                    // Already set to null above.
                    if (context.CircularFields.Contains(calc.NormalizedName)) continue;

                    if (_formulaEvaluator.TryEvaluateFormula(calc.Formula!, newRow, out var evaluatedValue, out var evaluationError, i, calc.FormulaVariables))
                    {
                        newRow[calc.NormalizedName] = FieldValueConverter.ConvertValue(evaluatedValue, calc.Type);
                    }
                    else
                    {
                        // The failed field becomes null, so later formulas that use it see null.
                        newRow[calc.NormalizedName] = null;
                        // Limitar erros por batch
                        if (Volatile.Read(ref errorCount) < MaxFormulaErrors)
                        {
                            localErrors.Add(new FormulaErrorDto
                            {
                                RowIndex = i,
                                FieldName = calc.NormalizedName,
                                Error = evaluationError ?? "Erro ao avaliar fórmula",
                                Formula = calc.Formula
                            });
                        }
                    }
                }
            }

            processedRows[i] = newRow;
            
            // Adicionar erros locais ao bag global com limite
            if (localErrors.Count > 0)
            {
                // Returns the new total including this row's errors.
                int currentTotal = Interlocked.Add(ref errorCount, localErrors.Count);
                // This holds when the total before this row was at most the cap, so the row's
                // errors are all added. Example: 4998 before, 3 new, 5001 is at most 5003, so the
                // bag reaches 5001.
                if (currentTotal <= MaxFormulaErrors + localErrors.Count)
                {
                    foreach (var e in localErrors) errorBag.Add(e);
                }
            }
        });

        // Trims the overshoot; ConcurrentBag order is unspecified, so the errors kept are not
        // chosen by row order.
        var finalErrors = errorBag.Count > MaxFormulaErrors ? errorBag.Take(MaxFormulaErrors).ToList() : errorBag.ToList();
        return new RowsProcessResult { Rows = processedRows.ToList(), Errors = finalErrors };
    }

    // Para manter compatibilidade com quem chama ProcessRow isolado
    public RowProcessResult ProcessRow(Dictionary<string, object?> row, List<CubeFieldDto> fields, int rowIndex)
    {
        // Usa ProcessRows internamente
        var res = ProcessRows(new List<Dictionary<string, object?>> { row }, fields);
        // Rows[0] is safe only because the single-row list is non-empty; the errors carry the
        // caller's rowIndex instead of the 0 of the single-row list.
        foreach (var error in res.Errors) error.RowIndex = rowIndex;
        return new RowProcessResult { Item = res.Rows[0], Errors = res.Errors };
    }

    /// <summary>
    /// Only one context is cached, so alternating between two field lists rebuilds it on every
    /// call.
    /// </summary>
    private PreparedBatchContext GetOrUpdateContext(List<CubeFieldDto> fields)
    {
        // Key of everything the context is built from: name, selection, type, formula and relationship.
        var fieldsKey = string.Join("\u001e", fields.Select(f =>
            $"{f.Name}\u001f{f.IsSelected}\u001f{f.FieldValueType}\u001f{f.FieldCommonType}\u001f{f.GetEffectiveFormula()}\u001f{f.RelationshipField != null}"));
        
        // Cache simples
        var cached = _cachedContext;
        if (cached != null && cached.Key == fieldsKey)
        {
            return cached;
        }

        // Recria contexto
        var ctx = new PreparedBatchContext { Key = fieldsKey };
        var regularList = new List<FastField>(fields.Count);
        var calculatedCandidates = new List<CubeFieldDto>(fields.Count);

        foreach (var field in fields)
        {
            // Unselected fields are left out of both passes and never appear in output rows.
            if (!field.IsSelected) continue;

            // A non-calculated field with a relationship fits neither branch and is dropped. A
            // calculated field goes to the calculated list even if it has a relationship.
            if (field.RelationshipField == null && !field.IsCalculatedField())
            {
                // Pré-calcular nome normalizado
                var normalized = FieldNormalizer.NormalizeFieldName(field.Name ?? "");
                regularList.Add(new FastField(field, normalized));
            }
            else if (field.IsCalculatedField())
            {
                calculatedCandidates.Add(field);
            }
        }
        
        ctx.RegularFields = regularList.ToArray();

        if (calculatedCandidates.Count > 0)
        {
            // Cycles are detected among calculated fields only.
            ctx.CircularFields = CircularDependencyDetector.DetectCircularDependencies(calculatedCandidates);
            var sortedList = CircularDependencyDetector.TopologicalSort(calculatedCandidates, ctx.CircularFields);
            
            // The size follows the sorted list returned by TopologicalSort.
            ctx.SortedCalculatedFields = new FastField[sortedList.Count];
            for (int i = 0; i < sortedList.Count; i++)
            {
                var field = sortedList[i];
                var formula = field.GetEffectiveFormula();
                // Variable names are extracted once per context, not once per row.
                var variables = formula != null ? ExtractVariablesFromFormula(formula) : null;
                
                // Pré-calcular nome normalizado
                var normalized = FieldNormalizer.NormalizeFieldName(field.Name ?? "");
                ctx.SortedCalculatedFields[i] = new FastField(field, normalized, formula, variables);
            }
        }

        // Published only after it is fully built, so readers never see a half-filled context.
        _cachedContext = ctx;
        return ctx;
    }

    /// <summary>
    /// Collects names in both "${...}" and "[...]" syntax, trimmed and normalized. The HashSet
    /// removes duplicates, so "[A] + ${A}" gives the normalized A once, and the order of the result
    /// is not defined.
    /// </summary>
    private List<string> ExtractVariablesFromFormula(string formula)
    {
         var baseVariables = new HashSet<string>();
         foreach (Match match in DollarBraceVariablePattern.Matches(formula)) baseVariables.Add(FieldNormalizer.NormalizeFieldName(match.Groups[1].Value.Trim()));
         foreach (Match match in BracketVariablePattern.Matches(formula)) baseVariables.Add(FieldNormalizer.NormalizeFieldName(match.Groups[1].Value.Trim()));
         return baseVariables.ToList();
    }
}
