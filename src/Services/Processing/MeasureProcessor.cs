using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public class MeasureProcessor : IMeasureProcessor
{
    private readonly ILogger<MeasureProcessor> _logger;

    public MeasureProcessor(ILogger<MeasureProcessor> logger)
    {
        _logger = logger;
    }

    public async Task<MeasureProcessResult> ProcessMeasuresAsync(
        List<CustomVariableDto> measures,
        List<Dictionary<string, object>> data,
        EWeekStartDay? weekStartDay = null,
        bool getMeasurePreviewData = false)
    {
        // The work is synchronous and CPU-bound, so it is moved to the thread pool to keep the
        // caller's thread free.
        return await Task.Run(() => ProcessMeasures(measures, data, weekStartDay, getMeasurePreviewData));
    }

    private MeasureProcessResult ProcessMeasures(
        List<CustomVariableDto> measures,
        List<Dictionary<string, object>> data,
        EWeekStartDay? weekStartDay = null,
        bool getMeasurePreviewData = false)
    {
        var result = new MeasureProcessResult();

        // A null or empty measure list returns an empty result; data itself is never checked for
        // null here.
        if (measures == null || measures.Count == 0)
        {
            return result;
        }

        // Monday is the week start whenever the caller gives none.
        var weekStart = weekStartDay ?? EWeekStartDay.Monday;

        // Every measure is computed for all seven periods, so each measure yields seven result
        // entries.
        var periods = GetAllPeriods();

        foreach (var measure in measures)
        {
            try
            {
                // Each measure runs on its own; an exception adds a configuration warning for that
                // measure and the rest continue, so a failed measure adds no data entries.
                var (measureResults, measureWarnings) = ProcessSingleMeasureWithPeriods(measure, data, periods, weekStart, getMeasurePreviewData);
                result.Data.AddRange(measureResults);
                result.Warnings.AddRange(measureWarnings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar medida {MeasureName}", measure.Name);
                result.Warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measure.Name ?? "Unknown",
                    WarningType = ProcessingWarningType.ConfigurationError,
                    Details = $"Erro ao processar medida: {ex.Message}",
                    ItemIndex = null
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Processa uma única medida e retorna o resultado
    /// </summary>
    public async Task<MeasureResult> ProcessSingleMeasureAsync(
        CustomVariableDto measure,
        List<Dictionary<string, object>> data,
        EWeekStartDay? weekStartDay = null)
    {
        var weekStart = weekStartDay ?? EWeekStartDay.Monday;
        // Only the monthly period is computed, since one total is all this method returns.
        var periods = new List<EReportPeriod> { EReportPeriod.Mensal };

        var (results, _) = ProcessSingleMeasureWithPeriods(measure, data, periods, weekStart, false);
        var result = results.FirstOrDefault();

        if (result == null)
        {
            return new MeasureResult
            {
                Id = measure.Id ?? 0,
                Name = measure.Name ?? "Unnamed Measure",
                Value = null
            };
        }

        // Se tem uma única categoria com dados, retornar o valor total
        if (result.Categories != null && result.Categories.Count == 1)
        {
            var firstCategory = result.Categories.First();
            // A total is only returned when the measure has no grouping ("-" is the only key);
            // with real categories Value stays null even if there is only one.
            if (firstCategory.Key == "-")
            {
                // Sums every month's value, e.g. 10 in January and 15 in March give 25.
                var totalValue = firstCategory.Value.Values.Sum();
                return new MeasureResult
                {
                    Id = result.Id,
                    Name = result.Name ?? measure.Name ?? "Unnamed Measure",
                    Value = totalValue
                };
            }
        }

        // Caso contrário, retornar o resultado sem valor
        return new MeasureResult
        {
            Id = result.Id,
            Name = result.Name ?? measure.Name ?? "Unnamed Measure",
            Value = null
        };
    }

    /// <summary>
    /// Processa uma medida para múltiplos períodos
    /// </summary>
    private (List<MeasureDataDto>, List<ProcessingWarningDto>) ProcessSingleMeasureWithPeriods(
        CustomVariableDto measure,
        List<Dictionary<string, object>> data,
        List<EReportPeriod> periods,
        EWeekStartDay weekStartDay,
        bool getMeasurePreviewData = false)
    {
        var measureResults = new List<MeasureDataDto>();
        var warnings = new List<ProcessingWarningDto>();
        var measureName = measure.Name ?? "Unknown";

        // DataField é obrigatório - se não estiver configurado, gerar aviso
        if (string.IsNullOrEmpty(measure.DataFieldName))
        {
            warnings.Add(new ProcessingWarningDto
            {
                MeasureName = measureName,
                WarningType = ProcessingWarningType.ConfigurationError,
                Details = "Measure is missing 'dataFieldName'.",
                ItemIndex = null
            });

            // Retornar resultados vazios para todos os períodos
            foreach (var period in periods)
            {
                measureResults.Add(new MeasureDataDto
                {
                    Id = measure.Id ?? 0,
                    Name = measureName,
                    Period = period,
                    Categories = new Dictionary<string, SortedDictionary<string, double>>()
                });
            }
            return (measureResults, warnings);
        }

        // Filtrar dados antes de processar
        var (filteredData, filterWarnings) = ApplyMeasureFilters(data, measure.Filters, measureName);
        warnings.AddRange(filterWarnings);

        // An empty filtered set still returns one empty entry per period, so callers always get
        // one entry for each period asked for.
        if (filteredData.Count == 0)
        {
            // Se não há dados após filtro, retornar resultados vazios
            foreach (var period in periods)
            {
                measureResults.Add(new MeasureDataDto
                {
                    Id = measure.Id ?? 0,
                    Name = measure.Name ?? "Unnamed Measure",
                    Period = period,
                    Categories = new Dictionary<string, SortedDictionary<string, double>>()
                });
            }
            return (measureResults, warnings);
        }

        // Normalizar field paths de configuração
        var dateFieldName = !string.IsNullOrEmpty(measure.DataFieldName) 
            ? FieldNormalizer.NormalizeConfigFieldPath(measure.DataFieldName) 
            : null;
        // Paths with '.' or '>' are kept as written so NestedPathNavigator can walk them; only
        // plain names are normalized.
        var valueFieldName = !string.IsNullOrEmpty(measure.ValueFieldName) 
            ? (measure.ValueFieldName.Contains('.') || measure.ValueFieldName.Contains('>') 
                ? measure.ValueFieldName 
                : FieldNormalizer.NormalizeConfigFieldPath(measure.ValueFieldName)) 
            : null;
        var groupFieldName = !string.IsNullOrEmpty(measure.GroupFieldName) 
            ? (measure.GroupFieldName.Contains('.') || measure.GroupFieldName.Contains('>') 
                ? measure.GroupFieldName 
                : FieldNormalizer.NormalizeConfigFieldPath(measure.GroupFieldName)) 
            : null;
        
        // Log field names for debugging
        if (filteredData.Count > 0)
        {
            var availableFields = string.Join(", ", filteredData[0].Keys);
            _logger.LogDebug("Processando medida {MeasureName}: DataField={DataField}, ValueField={ValueField}, GroupField={GroupField}. Campos disponíveis no primeiro row: {AvailableFields}", 
                measure.Name, dateFieldName, valueFieldName, groupFieldName, availableFields);
            
            // Log sample value from the date field
            if (!string.IsNullOrEmpty(dateFieldName) && filteredData[0].TryGetValue(dateFieldName, out var sampleDateValue))
            {
                _logger.LogDebug("Primeiro valor do campo de data '{FieldName}': '{Value}' (Tipo: {Type})", 
                    dateFieldName, sampleDateValue?.ToString() ?? "null", sampleDateValue?.GetType().Name ?? "null");
            }
        }

        // Validar datas antes de processar os períodos
        var dateWarnings = ValidateDates(filteredData, dateFieldName, measureName);
        warnings.AddRange(dateWarnings);

        // Get measure preview data (limited to 5000 items) if requested
        // Do this ONLY ONCE per variable, not per period
        List<object>? measurePreviewData = null;
        if (getMeasurePreviewData)
        {
            // The preview is taken once and the same list is shared by every period entry, capped
            // at the first 5000 filtered rows.
            measurePreviewData = filteredData.Count > 5000 
                ? filteredData.Take(5000).Cast<object>().ToList()
                : filteredData.Cast<object>().ToList();
        }

        // Processar cada período
        foreach (var period in periods)
        {
            var (categories, periodWarnings) = ProcessPeriod(
                filteredData,
                period,
                weekStartDay,
                dateFieldName,
                valueFieldName,
                groupFieldName,
                measure.AggregationType,
                measureName,
                skipDateValidation: true); // Já validado acima, não precisa validar novamente
            
            warnings.AddRange(periodWarnings);
            
            measureResults.Add(new MeasureDataDto
            {
                Id = measure.Id ?? 0,
                Name = measure.Name ?? "Unnamed Measure",
                Period = period,
                Categories = categories,
                VariableRawData = measurePreviewData // Include preview in each period result
            });
        }

        return (measureResults, warnings);
    }

    /// <summary>
    /// Valida se os campos de data podem ser parseados
    /// </summary>
    private List<ProcessingWarningDto> ValidateDates(
        List<Dictionary<string, object>> data,
        string? dateFieldName,
        string measureName)
    {
        var warnings = new List<ProcessingWarningDto>();

        if (string.IsNullOrEmpty(dateFieldName))
        {
            return warnings;
        }

        for (int i = 0; i < data.Count; i++)
        {
            var row = data[i];
            if (row.TryGetValue(dateFieldName, out var dateValue))
            {
                var parsedDate = TryParseDate(dateValue);
                // A null date gives no warning, but the row is still left out of every period.
                if (!parsedDate.HasValue && dateValue != null)
                {
                    var dateValueStr = dateValue?.ToString() ?? "null";
                    var dateValueType = dateValue?.GetType().Name ?? "null";
                    _logger.LogWarning(
                        "Não foi possível parsear data no índice {RowIndex}. Campo: {FieldName}, Valor: '{Value}' (Tipo: {Type}). Campos disponíveis: {AvailableFields}",
                        i, dateFieldName, dateValueStr, dateValueType, string.Join(", ", row.Keys));
                    
                    warnings.Add(new ProcessingWarningDto
                    {
                        MeasureName = measureName,
                        WarningType = ProcessingWarningType.InvalidItemDate,
                        Details = $"Could not parse date from 'dataFieldName'. Value: '{dateValueStr}' (Type: {dateValueType}).",
                        ItemIndex = i
                    });
                }
            }
            else
            {
                _logger.LogWarning(
                    "Campo de data não encontrado no índice {RowIndex}. Campo procurado: {FieldName}. Campos disponíveis: {AvailableFields}",
                    i, dateFieldName, string.Join(", ", row.Keys));
                
                warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = ProcessingWarningType.InvalidItemDate,
                    Details = $"Field '{dateFieldName}' not found in row. Available fields: {string.Join(", ", row.Keys)}",
                    ItemIndex = i
                });
            }
        }

        return warnings;
    }

    /// <summary>
    /// Processa dados para um período específico
    /// </summary>
    private (Dictionary<string, SortedDictionary<string, double>>, List<ProcessingWarningDto>) ProcessPeriod(
        List<Dictionary<string, object>> data,
        EReportPeriod period,
        EWeekStartDay weekStartDay,
        string? dateFieldName,
        string? valueFieldName,
        string? groupFieldName,
        int? aggregationType,
        string measureName,
        bool skipDateValidation = false)
    {
        // Keyed by category, then by period start date text; each pair gets its own accumulator.
        var results = new Dictionary<string, Dictionary<string, AggregationAccumulator>>();
        var warnings = new List<ProcessingWarningDto>();

        // Resolve aggregation type (handle aliases)
        var resolvedAggType = ResolveAggregationType(aggregationType);

        for (int rowIndex = 0; rowIndex < data.Count; rowIndex++)
        {
            var row = data[rowIndex];

            // Extrair período
            DateTime? rowDate = null;
            if (!string.IsNullOrEmpty(dateFieldName))
            {
                if (row.TryGetValue(dateFieldName, out var dateValue))
                {
                    rowDate = TryParseDate(dateValue);
                    // Only warn if NOT skipping validation (already validated before)
                    if (!rowDate.HasValue && !skipDateValidation && dateValue != null)
                    {
                        warnings.Add(new ProcessingWarningDto
                        {
                            MeasureName = measureName,
                            WarningType = ProcessingWarningType.InvalidItemDate,
                            Details = "Could not parse date from 'dataFieldName'.",
                            ItemIndex = rowIndex
                        });
                    }
                }
                else if (!skipDateValidation)
                {
                    warnings.Add(new ProcessingWarningDto
                    {
                        MeasureName = measureName,
                        WarningType = ProcessingWarningType.InvalidItemDate,
                        Details = $"Field '{dateFieldName}' not found in row.",
                        ItemIndex = rowIndex
                    });
                }
            }

            // Only process rows with valid dates
            // Rows without dates cannot be included in a specific period
            if (rowDate.HasValue)
            {
                // Calcular chave do período - garantir que usamos a data exata do período
                var periodDateValue = PeriodCalculator.GetPeriod(rowDate.Value, period, weekStartDay);
                // The key is the period's start date, so all rows in one period share a key, e.g.
                // with a Monday week start any day of that week maps to that Monday.
                var periodStartDate = PeriodCalculator.GetPeriodStartDate(periodDateValue, period, weekStartDay);
                // IMPORTANTE: Garantir que usamos a data do início do período, não a data original
                var periodKey = PeriodCalculator.FormatPeriodDate(periodStartDate);

                // Extrair valores (pode haver múltiplos se ValueFieldName tiver ">")
                var isCount = resolvedAggType == AggregationType.Count;
                var isCountDistinct = resolvedAggType == AggregationType.CountDistinct;
                var isHashCount = isCount || isCountDistinct;
                var isCountLast = resolvedAggType == AggregationType.CountLast;
                var hasValueField = !string.IsNullOrEmpty(valueFieldName);
                var isDistinctByValue = isHashCount && hasValueField;
                var isUnitOnlyCount = isHashCount && !hasValueField;
                var canFallbackToUnitValue = !hasValueField && SupportsUnitValueFallback(resolvedAggType);

                // Pure counts and CountLast never read the value field; other types without a
                // field use 1.0 when SupportsUnitValueFallback allows it, else a single null that
                // adds nothing.
                var values = (hasValueField && !isCountLast)
                    ? NestedPathNavigator.GetValues(row, valueFieldName)
                    : (isUnitOnlyCount || isCountLast
                        ? new List<object?>()
                        : (canFallbackToUnitValue ? new List<object?> { 1.0 } : new List<object?> { null }));
                
                // If NestedPathNavigator returns no values, try direct access
                // This handles cases where the path might not be properly normalized
                if (isDistinctByValue && values.Count == 0 && row.ContainsKey(valueFieldName))
                {
                    values = new List<object?> { row[valueFieldName] };
                }
                
                // Count, CountDistinct and CountLast count items, not values,
                // so a missing value is not reported for them
                if (!isHashCount && !isCountLast && !string.IsNullOrEmpty(valueFieldName))
                {
                    // Warn if valueFieldName is missing or no values found
                    if (values.Count == 0 || (values.Count == 1 && values[0] == null))
                    {
                        warnings.Add(new ProcessingWarningDto
                        {
                            MeasureName = measureName,
                            WarningType = ProcessingWarningType.MissingItemValue,
                            Details = "Field 'valueFieldName' not found or empty.",
                            ItemIndex = rowIndex
                        });
                    }
                }

                // Extrair categoria - Java's getCategories handles arrays by iterating items
                // If groupFieldName points to an array-of-objects, each object's values become categories
                var categories = GetCategories(row, groupFieldName);

                // Get group values to match with value if they're arrays
                var groupValues = !string.IsNullOrEmpty(groupFieldName) 
                    ? NestedPathNavigator.GetValues(row, groupFieldName) 
                    : new List<object?>();

                // If we have both arrays and they have the same size, process pairwise
                // Otherwise, aggregate all values together for each category
                if (!isHashCount && !isCountLast && hasValueField
                    && !string.IsNullOrEmpty(groupFieldName)
                    && values.Count > 1 && groupValues.Count == values.Count)
                {
                    // Paired array processing: process each value with its corresponding group
                    for (int i = 0; i < values.Count; i++)
                    {
                        var groupKey = groupValues[i]?.ToString();
                        // A null or blank group in a pair goes to "-".
                        if (string.IsNullOrWhiteSpace(groupKey))
                        {
                            groupKey = "-";
                        }

                        var value = ConvertToDouble(values[i]);
                        if (!value.HasValue)
                        {
                            // Only warn if the original value was not null/empty
                            if (values[i] != null)
                            {
                                warnings.Add(new ProcessingWarningDto
                                {
                                    MeasureName = measureName,
                                    WarningType = ProcessingWarningType.InvalidItemValue,
                                    Details = $"Could not convert value '{values[i]}' to number.",
                                    ItemIndex = rowIndex
                                });
                            }
                            // An unreadable or null value in a pair is skipped on its own; the
                            // rest of the pair still counts.
                            continue;
                        }

                        if (!results.ContainsKey(groupKey))
                        {
                            results[groupKey] = new Dictionary<string, AggregationAccumulator>();
                        }

                        if (!results[groupKey].ContainsKey(periodKey))
                        {
                            results[groupKey][periodKey] = new AggregationAccumulator(rowDate.Value, hasValueField);
                        }

                        results[groupKey][periodKey].AddValue(value.Value, rowDate.Value);
                    }
                }
                else
                {
                    // Standard aggregation: assign all values to all categories
                    // - count without valueFieldName and countLast: each occurrence counts as 1
                    // - count/countDistinct with valueFieldName: values are hashed
                    // - Other aggregations: need valid values
                    
                    double totalValue = 0;
                    var hasValidValue = false;
                    
                    if (isUnitOnlyCount || isCountLast)
                    {
                        // Each row counts as 1, regardless of value conversion
                        totalValue = 1.0;
                        hasValidValue = true;
                    }
                    else if (isDistinctByValue)
                    {
                        // For distinct counts each value is added as a key below; a row with no
                        // values adds nothing.
                        hasValidValue = values.Count > 0;
                    }
                    // For other aggregations, convert and sum values
                    else if (values.Count > 0)
                    {
                        foreach (var val in values)
                        {
                            var convertedValue = ConvertToDouble(val);
                            if (convertedValue.HasValue)
                            {
                                totalValue += convertedValue.Value;
                                hasValidValue = true;
                            }
                            else if (val != null)
                            {
                                // Only warn if the original value was not null/empty
                                warnings.Add(new ProcessingWarningDto
                                {
                                    MeasureName = measureName,
                                    WarningType = ProcessingWarningType.InvalidItemValue,
                                    Details = $"Could not convert value '{val}' to number.",
                                    ItemIndex = rowIndex
                                });
                            }
                        }
                    }

                    if (hasValidValue || isUnitOnlyCount || isCountLast)
                    {
                        // categories should always be non-empty (GetCategories returns ["-"] if empty)
                        var categoriesToProcess = (categories != null && categories.Count > 0) ? categories : new List<string> { "-" };
                        
                        foreach (var category in categoriesToProcess)
                        {
                            if (!results.ContainsKey(category))
                            {
                                results[category] = new Dictionary<string, AggregationAccumulator>();
                            }

                            if (!results[category].ContainsKey(periodKey))
                            {
                                results[category][periodKey] = new AggregationAccumulator(rowDate.Value, hasValueField);
                            }

                            // One unit is added per row and category, so Count without a value
                            // field counts rows.
                            if (isUnitOnlyCount || isCountLast)
                            {
                                // For count without valueFieldName and countLast, add 1
                                results[category][periodKey].AddValue(1.0, rowDate.Value);
                            }
                            else if (isDistinctByValue)
                            {
                                // Use hash for countDistinct
                                foreach (var val in values)
                                {
                                    results[category][periodKey].AddValue(GetValueHashForCountDistinct(val), rowDate.Value);
                                }
                            }
                            else
                            {
                                // Java's calculateAggregation processes each value in the array
                                // and adds them all to the accumulator for the category
                                var hasValidValues = false;
                                foreach (var val in values)
                                {
                                    var convertedValue = ConvertToDouble(val);
                                    if (convertedValue.HasValue)
                                    {
                                        results[category][periodKey].AddValue(convertedValue.Value, rowDate.Value);
                                        hasValidValues = true;
                                    }
                                    else if (val != null)
                                    {
                                        // Only warn if the original value was not null/empty
                                        warnings.Add(new ProcessingWarningDto
                                        {
                                            MeasureName = measureName,
                                            WarningType = ProcessingWarningType.InvalidItemValue,
                                            Details = $"Could not convert value '{val}' to number.",
                                            ItemIndex = rowIndex
                                        });
                                    }
                                }
                                
                                // If no valid values found and valueFieldName is specified, warn
                                if (!hasValidValues && !string.IsNullOrEmpty(valueFieldName))
                                {
                                    warnings.Add(new ProcessingWarningDto
                                    {
                                        MeasureName = measureName,
                                        WarningType = ProcessingWarningType.MissingItemValue,
                                        Details = "Field 'valueFieldName' not found or empty.",
                                        ItemIndex = rowIndex
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        // Converter acumuladores para valores finais
        // Exclude categories where sum/count equals zero - Java doesn't include zero values
        // Match Java's behavior: if no valid values were added, don't create the category/period entry
        var finalResults = new Dictionary<string, SortedDictionary<string, double>>();
        foreach (var (category, periodData) in results)
        {
            // Order by date before adding to SortedDictionary to ensure consistent ordering
            var orderedPeriodData = periodData
                .OrderBy(kvp => kvp.Key)
                .ToList();
            
            // Only include if at least one period has a value to report
            var categoryPeriodData = new SortedDictionary<string, double>();
            var hasAnyValidData = false;
            
            foreach (var (periodKey, accumulator) in orderedPeriodData)
            {
                var finalValue = accumulator.GetFinalValue(resolvedAggType);
                // Only include if accumulator has valid data (at least one value was added)
                // or the aggregation is count/countDistinct
                if (accumulator.HasAnyValue || resolvedAggType == AggregationType.Count || resolvedAggType == AggregationType.CountDistinct)
                {
                    // For count, countDistinct, sum and sumLast, zero is not reported
                    if (ShouldFilterZero(resolvedAggType))
                    {
                        // Results within 1e-7 of zero count as zero and are dropped, e.g. a sum of
                        // 5 and -5 leaves no entry for that period.
                        if (Math.Abs(finalValue) > 1e-7)
                        {
                            categoryPeriodData[periodKey] = finalValue;
                            hasAnyValidData = true;
                        }
                    }
                    else
                    {
                        // For other aggregations (average, min, max, etc.), include the value
                        categoryPeriodData[periodKey] = finalValue;
                        hasAnyValidData = true;
                    }
                }
            }

            // Only add category if it has at least one valid data point
            // This matches Java's behavior of not creating empty category entries
            if (hasAnyValidData)
            {
                finalResults[category] = categoryPeriodData;
            }
        }

        return (finalResults, warnings);
    }

    /// <summary>
    /// Extrai categorias de uma linha
    /// Based on Java getCategories logic - if groupFieldName points to an array-of-objects,
    /// we need to iterate each object to find all values
    /// </summary>
    private List<string> GetCategories(Dictionary<string, object> row, string? groupFieldName)
    {
        // Rows with no group field all go to the "-" bucket.
        if (string.IsNullOrEmpty(groupFieldName))
        {
            return new List<string> { "-" };
        }

        // Use NestedPathNavigator which handles arrays within paths
        var values = NestedPathNavigator.GetValues(row, groupFieldName);
        
        // If no values found and groupFieldName contains path separators, try direct access
        // This handles cases where the path might not be properly normalized
        if (values.Count == 0 && !string.IsNullOrEmpty(groupFieldName))
        {
            // Direct access is only tried for paths with '.' or '>', by looking up the flattened
            // key; any exception from it is swallowed.
            if (groupFieldName.Contains('.') || groupFieldName.Contains('>'))
            {
                // Try accessing the field directly (after normalization)
                try
                {
                    var normalizedField = FieldNormalizer.NormalizeFieldName(groupFieldName);
                    if (row.TryGetValue(normalizedField, out var directValue) && directValue != null)
                    {
                        values = NestedPathNavigator.ToList(directValue);
                    }
                }
                catch
                {
                    // If normalization or access fails, continue with empty values
                }
            }
        }
        
        // If still no values found, try case-insensitive matching as fallback
        // This handles CSV column names that might have different case
        if (values.Count == 0)
        {
            // Try to find matching field (case-insensitive) in the row
            var searchFieldName = FieldNormalizer.NormalizeFieldName(groupFieldName);
            string? matchingKey = null;
            
            foreach (var key in row.Keys)
            {
                // Only a key equal to the name, ignoring case, is used, so an unrelated column
                // that merely contains part of the name never supplies the category.
                if (key.Equals(searchFieldName, StringComparison.OrdinalIgnoreCase))
                {
                    matchingKey = key;
                    break;
                }
            }
            
            if (matchingKey != null && row.TryGetValue(matchingKey, out var actualValue))
            {
                values = NestedPathNavigator.ToList(actualValue);
            }
        }
        
        if (values.Count == 0)
        {
            return new List<string> { "-" };
        }

        var categories = new List<string>();
        foreach (var value in values)
        {
            // Nested arrays are walked recursively so every leaf becomes a category; nulls and
            // blank texts are skipped.
            ProcessValueForCategories(value, ref categories);
        }

        // Return distinct categories (case-insensitive, like Java's .distinct())
        var distinctCategories = categories
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        
        // A row whose values are all null or blank still lands in "-".
        return distinctCategories.Count > 0 ? distinctCategories : new List<string> { "-" };
    }

    private void ProcessValueForCategories(object? obj, ref List<string> categories)
    {
        if (obj == null)
        {
            return;
        }

        // If it's an array, process each item recursively
        if (NestedPathNavigator.IsArray(obj))
        {
            var items = NestedPathNavigator.ToList(obj);
            foreach (var item in items)
            {
                ProcessValueForCategories(item, ref categories);
            }
            return;
        }

        // Otherwise, add as category string
        var categoryString = obj.ToString();
        if (!string.IsNullOrWhiteSpace(categoryString))
        {
            categories.Add(categoryString);
        }
    }

    /// <summary>
    /// Aplica filtros de medida aos dados antes de processar
    /// </summary>
    private (List<Dictionary<string, object>>, List<ProcessingWarningDto>) ApplyMeasureFilters(
        List<Dictionary<string, object>> data,
        List<FilterDto>? filters,
        string measureName)
    {
        var warnings = new List<ProcessingWarningDto>();

        if (filters == null || filters.Count == 0)
        {
            // With no filters the same list instance is returned, not a copy.
            return (data, warnings);
        }

        var filteredData = new List<Dictionary<string, object>>();

        for (int rowIndex = 0; rowIndex < data.Count; rowIndex++)
        {
            var row = data[rowIndex];
            // The row index is its position in the unfiltered input, so warnings here point at the
            // caller's rows.
            var (passes, rowWarnings) = RowPassesFiltersWithWarnings(row, filters, measureName, rowIndex);
            warnings.AddRange(rowWarnings);
            
            if (passes)
            {
                filteredData.Add(row);
            }
        }

        return (filteredData, warnings);
    }

    /// <summary>
    /// Verifica se uma linha passa por algum dos filtros (itens de cada filtro em AND)
    /// Original measures can have multiple filters
    /// </summary>
    private (bool, List<ProcessingWarningDto>) RowPassesFiltersWithWarnings(
        Dictionary<string, object> row,
        List<FilterDto> filters,
        string measureName,
        int rowIndex)
    {
        var warnings = new List<ProcessingWarningDto>();

        // Original measures can have multiple filters
        foreach (var filter in filters)
        {
            // A filter with no items is skipped rather than matching every row; a list holding
            // only empty filters lets every row through (see the return below).
            if (filter.FilterItems == null || filter.FilterItems.Count == 0)
            {
                continue;
            }

            // All filter items must match (AND)
            var allItemsMatch = true;
            foreach (var filterItem in filter.FilterItems)
            {
                var (passes, itemWarnings) = EvaluateFilterItemWithWarnings(row, filterItem, measureName, rowIndex);
                warnings.AddRange(itemWarnings);

                // The first failing item stops the filter, so warnings from later items in it are
                // not produced for this row.
                if (!passes)
                {
                    allItemsMatch = false;
                    break;
                }
            }

            if (allItemsMatch)
            {
                return (true, warnings);
            }
        }

        // No filter matched: the row passes only when every filter had no items, so a list of
        // empty filters leaves the measure unfiltered.
        return (filters.All(f => f.FilterItems == null || f.FilterItems.Count == 0), warnings);
    }

    private static bool IsNullOrEmptyFilterLookupValue(object? v)
    {
        if (v == null)
            return true;
        if (v is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Null)
            return true;
        return false;
    }

    /// <summary>
    /// Avalia um filtro item contra uma linha com warnings
    /// </summary>
    private (bool, List<ProcessingWarningDto>) EvaluateFilterItemWithWarnings(
        Dictionary<string, object> row,
        FilterItemDto filterItem,
        string measureName,
        int rowIndex)
    {
        var warnings = new List<ProcessingWarningDto>();

        // Determinar o nome do campo a verificar
        // Match Java behavior: check if valueFieldName exists and is not null
        if (string.IsNullOrEmpty(filterItem.ValueFieldName))
        {
            // If valueFieldName is null or empty, don't filter at all (match Java: return true)
            return (true, warnings);
        }

        var comparisonType = filterItem.ComparisonType;

        // Check if comparison is numeric/date - if so, validate filter value is parseable
        var isNumericOrDateComparison = IsNumericOrDateComparison(comparisonType);
        // The filter value is checked for every row, so an unreadable value yields one warning per
        // row evaluated.
        if (isNumericOrDateComparison)
        {
            var filterValueForCheck = filterItem.Value;
            var numericValue = ConvertToDouble(filterValueForCheck);
            var dateValue = TryParseDate(filterValueForCheck);
            
            if (!numericValue.HasValue && !dateValue.HasValue)
            {
                // Filter value cannot be converted - warn but continue
                warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = ProcessingWarningType.InvalidFilterDate,
                    Details = $"Filter value '{filterValueForCheck}' is not a valid number or date.",
                    ItemIndex = rowIndex
                });
            }
        }
        
        // Extract valueFieldName from the filter structure
        // Filter fields come in format: "{ValueFieldName} ({FilterName})" or just "{ValueFieldName}"
        // Remove the filter name part if present to get the original valueFieldName from DataSettings
        var rawFilterFieldName = filterItem.ValueFieldName;
        string? filterFieldNameRaw = null;
        string? filterFieldNameNormalized = null;
        
        if (!string.IsNullOrEmpty(rawFilterFieldName))
        {
            // Remove filter name part using regex: "Field (FilterName)" -> "Field"
            var filterNamePattern = @"\s*\([^)]*\)$";
            // Drops a trailing " (name)" group, e.g. "Amount (Sales filter)" becomes "Amount";
            // only the last bracketed group at the very end is removed.
            filterFieldNameRaw = System.Text.RegularExpressions.Regex.Replace(rawFilterFieldName, filterNamePattern, "").Trim();
            
            // First try normalized raw name
            var normalized = FieldNormalizer.NormalizeFieldName(filterFieldNameRaw);
            
            // Check if normalized name exists in row
            if (row.TryGetValue(normalized, out var normalizedValue) && 
                !IsNullOrEmptyFilterLookupValue(normalizedValue))
            {
                filterFieldNameNormalized = normalized;
            }
            else
            {
                // Fallback: convert '>' to '.' and use as path
                filterFieldNameNormalized = filterFieldNameRaw.Contains('>') 
                    ? string.Join(".", filterFieldNameRaw.Split('>', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                    : filterFieldNameRaw;
            }
        }

        if (string.IsNullOrEmpty(filterFieldNameNormalized))
        {
            return (true, warnings); // If no field specified, pass filter
        }

        // Obter valores do campo na linha (suporta paths aninhados e arrays)
        var rowValues = NestedPathNavigator.GetValues(row, filterFieldNameNormalized);
        // A missing field fails the filter, except for Different and NotContains, which pass since
        // the row cannot equal or contain the value.
        if (rowValues.Count == 0)
        {
            // For Different and NotContains comparisons, if field is missing, consider it passes
            // (row doesn't contain the value we're checking against, so it's not equal/doesn't contain it)
            if (comparisonType == ComparisonType.Different || comparisonType == ComparisonType.NotContains)
            {
                return (true, warnings);
            }
            return (false, warnings);
        }

        // Flatten values to handle nested arrays (e.g., ProjectTasks.0.IsCompleted)
        // NestedPathNavigator.GetValues should return the final value, but if it returns arrays,
        // we need to flatten them and check each value
        var flattenedValues = new List<object?>();
        foreach (var rowValue in rowValues)
        {
            // If rowValue is an array, flatten it to get individual values
            if (rowValue is System.Collections.IEnumerable enumerable && !(rowValue is string))
            {
                foreach (var item in enumerable)
                {
                    flattenedValues.Add(item);
                }
            }
            else
            {
                flattenedValues.Add(rowValue);
            }
        }

        // Reached when the field holds only empty arrays; handled like a missing field.
        if (flattenedValues.Count == 0)
        {
            // For Different and NotContains comparisons, if field is missing, consider it passes
            if (comparisonType == ComparisonType.Different || comparisonType == ComparisonType.NotContains)
            {
                return (true, warnings);
            }
            return (false, warnings);
        }

        // Para Different e NotContains, todos os valores devem ser diferentes/não conter
        // (diferente de Equal/Contains que requer pelo menos um match)
        if (comparisonType == ComparisonType.Different || comparisonType == ComparisonType.NotContains)
        {
            var allValuesPass = true;
            foreach (var rowValue in flattenedValues)
            {
                var (passes, valueWarnings) = CompareValuesWithWarnings(rowValue, filterItem.Value, comparisonType, measureName, rowIndex);
                warnings.AddRange(valueWarnings);
                
                if (!passes)
                {
                    allValuesPass = false;
                    break;
                }
            }
            
            return (allValuesPass, warnings);
        }

        // For other comparison types, any match passes
        var result = false;
        foreach (var rowValue in flattenedValues)
        {
            var (passes, valueWarnings) = CompareValuesWithWarnings(rowValue, filterItem.Value, comparisonType, measureName, rowIndex);
            warnings.AddRange(valueWarnings);
            
            if (passes)
            {
                result = true;
                break;
            }
        }

        return (result, warnings);
    }

    private bool IsNumericOrDateComparison(ComparisonType type)
    {
        return type == ComparisonType.Bigger ||
               type == ComparisonType.BiggerOrEqual ||
               type == ComparisonType.Smaller ||
               type == ComparisonType.SmallerOrEqual;
    }

    private bool EvaluateFilterItem(Dictionary<string, object> row, FilterItemDto filterItem)
    {
        var (result, _) = EvaluateFilterItemWithWarnings(row, filterItem, "Unknown", 0);
        return result;
    }
    
    /// <summary>
    /// Compara valores com validação e warnings
    /// </summary>
    private (bool, List<ProcessingWarningDto>) CompareValuesWithWarnings(
        object? rowValue,
        object? filterValue,
        ComparisonType comparisonType,
        string measureName,
        int rowIndex,
        string? filterName = null)
    {
        var warnings = new List<ProcessingWarningDto>();

        // Validar comparações numéricas/data
        if (comparisonType == ComparisonType.Bigger ||
            comparisonType == ComparisonType.BiggerOrEqual ||
            comparisonType == ComparisonType.Smaller ||
            comparisonType == ComparisonType.SmallerOrEqual)
        {
            var rowNumeric = ConvertToDouble(rowValue);
            var filterNumeric = ConvertToDouble(filterValue);
            var rowDate = TryParseDate(rowValue);
            var filterDate = TryParseDate(filterValue);

            // Se não são comparáveis, gerar warning e não passar
            if (!rowNumeric.HasValue && !rowDate.HasValue &&
                !filterNumeric.HasValue && !filterDate.HasValue)
            {
                warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = ProcessingWarningType.InconsistentFilterComparison,
                    Details = $"Field value {rowValue} cannot be compared.",
                    ItemIndex = rowIndex
                });
                return (false, warnings);
            }
        }

        var result = CompareValues(rowValue, filterValue, comparisonType);
        return (result, warnings);
    }

    /// <summary>
    /// Compara dois valores baseado no tipo de comparação
    /// </summary>
    private bool CompareValues(object? rowValue, object? filterValue, ComparisonType comparisonType)
    {
        // Convert values to strings (Java does: rowValue.toString())
        // Handle JsonElement specially to convert to proper string representation
        string rowValueStr;
        if (rowValue == null)
        {
            // A null row value compares as the empty string, so Contains and StartsWith with any
            // filter text fail, and NotContains passes unless the filter text is empty.
            rowValueStr = "";
        }
        else if (rowValue is System.Text.Json.JsonElement jsonElem)
        {
            // For JsonElement, get the raw JSON representation without quotes for strings
            rowValueStr = jsonElem.ValueKind == System.Text.Json.JsonValueKind.String 
                ? jsonElem.GetString() ?? "" 
                : jsonElem.GetRawText();
        }
        else if (rowValue is string str)
        {
            rowValueStr = str;
        }
        else if (rowValue is System.Collections.IDictionary || rowValue is System.Collections.IEnumerable)
        {
            // For objects/arrays, serialize to JSON (Java does this)
            try
            {
                // Objects and arrays are compared as their JSON text; if serializing throws, their
                // ToString() is used instead.
                rowValueStr = System.Text.Json.JsonSerializer.Serialize(rowValue);
            }
            catch
            {
                rowValueStr = rowValue.ToString() ?? "";
            }
        }
        else
        {
            rowValueStr = rowValue.ToString() ?? "";
        }

        var lookupStr = filterValue?.ToString() ?? "";

        // Try numeric conversion
        var rowNumeric = ConvertToDouble(rowValue);
        var lookupNumeric = ConvertToDouble(filterValue);

        // Dates do not read as numbers, so greater/smaller compares them by their ticks
        if (IsNumericOrDateComparison(comparisonType) && !(rowNumeric.HasValue && lookupNumeric.HasValue) &&
            TryParseDate(rowValue) is DateTime rowDate && TryParseDate(filterValue) is DateTime lookupDate)
        {
            rowNumeric = rowDate.Ticks;
            lookupNumeric = lookupDate.Ticks;
        }

        return comparisonType switch
        {
            ComparisonType.Equal => ValuesAreEqual(rowValue, filterValue),
            ComparisonType.Different => !ValuesAreEqual(rowValue, filterValue),
            ComparisonType.Bigger => rowNumeric.HasValue && lookupNumeric.HasValue && rowNumeric.Value > lookupNumeric.Value,
            ComparisonType.BiggerOrEqual => rowNumeric.HasValue && lookupNumeric.HasValue && rowNumeric.Value >= lookupNumeric.Value,
            ComparisonType.Smaller => rowNumeric.HasValue && lookupNumeric.HasValue && rowNumeric.Value < lookupNumeric.Value,
            ComparisonType.SmallerOrEqual => rowNumeric.HasValue && lookupNumeric.HasValue && rowNumeric.Value <= lookupNumeric.Value,
            ComparisonType.Contains => rowValueStr.Contains(lookupStr, StringComparison.OrdinalIgnoreCase),
            ComparisonType.NotContains => !rowValueStr.Contains(lookupStr, StringComparison.OrdinalIgnoreCase),
            ComparisonType.StartsWith => rowValueStr.StartsWith(lookupStr, StringComparison.OrdinalIgnoreCase),
            ComparisonType.EndsWith => rowValueStr.EndsWith(lookupStr, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Verifica se dois valores são iguais
    /// </summary>
    private bool ValuesAreEqual(object? a, object? b)
    {
        // Two nulls count as equal; a null against any value is never equal.
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;

        var aStr = a.ToString() ?? "";
        var bStr = b.ToString() ?? "";

        var aNum = ConvertToDouble(a);
        var bNum = ConvertToDouble(b);

        // When both sides read as numbers they are compared with a 1e-7 tolerance, so "10", 10 and
        // "10,0" are all equal.
        if (aNum.HasValue && bNum.HasValue)
        {
            // Normalize -0 to 0 for proper comparison (matching Java's BigDecimal behavior)
            // Java's BigDecimal.valueOf(0.0).compareTo(BigDecimal.valueOf(-0.0)) == 0 (equal)
            var aVal = aNum.Value == 0.0 ? 0.0 : aNum.Value;
            var bVal = bNum.Value == 0.0 ? 0.0 : bNum.Value;
            return Math.Abs(aVal - bVal) < 0.0000001; // EPSILON
        }

        // Otherwise the texts are compared ignoring case, so "ABC" equals "abc".
        return string.Equals(aStr, bStr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parseia tipo de dia da semana
    /// </summary>
    private EWeekStartDay ParseWeekStartDay(string? weekStartDay)
    {
        if (string.IsNullOrEmpty(weekStartDay))
        {
            return EWeekStartDay.Monday;
        }

        // Unknown text and blank input both fall back to Monday; numbers go from 0 for Sunday to 6
        // for Saturday.
        return weekStartDay.ToLower() switch
        {
            "sunday" or "0" => EWeekStartDay.Sunday,
            "monday" or "1" => EWeekStartDay.Monday,
            "tuesday" or "2" => EWeekStartDay.Tuesday,
            "wednesday" or "3" => EWeekStartDay.Wednesday,
            "thursday" or "4" => EWeekStartDay.Thursday,
            "friday" or "5" => EWeekStartDay.Friday,
            "saturday" or "6" => EWeekStartDay.Saturday,
            _ => EWeekStartDay.Monday
        };
    }

    // Helper methods
    private List<EReportPeriod> GetAllPeriods()
    {
        return new List<EReportPeriod>
        {
            EReportPeriod.Day,
            EReportPeriod.Week,
            EReportPeriod.Mensal,
            EReportPeriod.Bimestral,
            EReportPeriod.Quarter,
            EReportPeriod.Semestral,
            EReportPeriod.Anual
        };
    }
    
    private DateTime? TryParseDate(object? value)
    {
        if (value == null)
        {
            return null;
        }
        
        // DateTime values are returned as is, with no change of Kind or time zone.
        if (value is DateTime dt)
        {
            return dt;
        }
        
        if (value is DateTimeOffset dto)
        {
            // DateTimeOffset keeps its wall-clock time and drops the offset, so rows from
            // different offsets are grouped by their own local times.
            return dto.DateTime;
        }
        
        var str = value?.ToString();
        if (string.IsNullOrWhiteSpace(str))
        {
            return null;
        }
        
        // Common DateTime formats
        var formats = new[]
        {
            // Brazilian/Portuguese formats (DD/MM/YYYY) - more specific first
            "dd/MM/yyyy",             // Brazilian format with slash (e.g., "01/03/2026")
            "dd/MM/yyyy HH:mm:ss",    // Brazilian with time
            // US formats (MM/DD/YYYY)
            "MM/dd/yyyy",             // US format (e.g., "12/31/2025")
            "MM/dd/yyyy HH:mm:ss",     // US format with time
            // ISO formats
            "yyyy-MM-dd",             // ISO date
            "yyyy-MM-ddTHH:mm:ss",    // ISO 8601 without timezone
            "yyyy-MM-ddTHH:mm:ssZ",   // ISO 8601 with UTC
            "yyyy-MM-ddTHH:mm:ss.fffZ", // ISO 8601 with milliseconds and UTC
            "yyyy-MM-ddTHH:mm:ss.fff", // ISO 8601 with milliseconds
            "yyyy-MM-ddTHH:mm:ssK",   // ISO 8601 with timezone
            "yyyy-MM-ddTHH:mm:ss.fffK", // ISO 8601 with milliseconds and timezone
            "yyyy/MM/dd"              // YYYY/MM/DD format
        };
        
        foreach (var format in formats)
        {
            // The formats are tried in order and the first match wins, so an ambiguous date like
            // "03/04/2025" is read day-first as 3 April; a US date is only reached when the
            // day-first reading is impossible, e.g. "12/31/2025".
            if (DateTime.TryParseExact(str, format, System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }
        }
        
        // Also try with pt-BR culture for Brazilian date formats
        var ptBrCulture = new System.Globalization.CultureInfo("pt-BR");
        foreach (var format in formats)
        {
            // Exact formats under pt-BR differ from the invariant pass only in culture-dependent
            // parts; the separators here are literal slashes and dashes.
            if (DateTime.TryParseExact(str, format, ptBrCulture, 
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }
        }
        
        // Fallback: try culture-specific parsing
        if (DateTime.TryParse(str, ptBrCulture, 
            System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, 
            out var parsedPtBr))
        {
            return parsedPtBr;
        }
        
        // Try invariant culture
        if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, 
            out var parsedInvariant))
        {
            return parsedInvariant;
        }
        
        // Last resort: try default parsing
        if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.None, out var parsedDefault))
        {
            return parsedDefault;
        }
            
        return null;
    }
    
    /// <summary>
    /// Checks if zero values should be filtered out for this aggregation type.
    /// Java doesn't include zero values for count and sum aggregations.
    /// </summary>
    private bool ShouldFilterZero(AggregationType aggregationType)
    {
        // For these types a result within 1e-7 of zero is dropped from the output instead of
        // reported as 0; averages, min, max and the rest keep zeros.
        return aggregationType == AggregationType.Sum || 
               aggregationType == AggregationType.Count ||
               aggregationType == AggregationType.CountDistinct ||
               aggregationType == AggregationType.SumLast; // sumLast is similar to sum, shouldn't include zero
    }
    
    /// <summary>
    /// Resolves aggregation type (maps codes 11 and 12 to CountLast and GetLastRegisterValue).
    /// </summary>
    private AggregationType ResolveAggregationType(int? aggregationType)
    {
        if (aggregationType.HasValue)
        {
            // Codes 11 and 12 are mapped by hand; any other number is cast straight to the enum,
            // even one with no named member, which then gives 0 in GetFinalValue.
            return aggregationType.Value switch
            {
                11 => AggregationType.CountLast,  // alias
                12 => AggregationType.GetLastRegisterValue,  // alias
                _ => (AggregationType)aggregationType.Value
            };
        }
        // A missing type resolves to the enum's default member.
        return default;
    }

    private bool SupportsUnitValueFallback(AggregationType aggregationType)
    {
        // For these types a row with no value field counts as 1.0, so e.g. CountAverage without a
        // field averages ones.
        return aggregationType == AggregationType.CountAverage
            || aggregationType == AggregationType.CountLast
            || aggregationType == AggregationType.SumLast
            || aggregationType == AggregationType.CountFirstOne
            || aggregationType == AggregationType.GetLastRegisterValue;
    }

    /// <summary>
    /// Converte um valor para número, aceitando símbolos de moeda, percentual e separadores decimais.
    /// </summary>
    private double? ConvertToDouble(object? value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is double doubleValue)
        {
            return !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue) ? doubleValue : null;
        }

        if (value is float floatValue)
        {
            return !float.IsNaN(floatValue) && !float.IsInfinity(floatValue) ? floatValue : null;
        }

        if (value is int intValue)
        {
            return intValue;
        }

        if (value is long longValue)
        {
            return longValue;
        }

        if (value is decimal decimalValue)
        {
            var converted = (double)decimalValue;
            return !double.IsNaN(converted) && !double.IsInfinity(converted) ? converted : null;
        }

        if (value is bool boolValue)
        {
            // Booleans become 1 and 0, so a true/false field can be summed or averaged.
            return boolValue ? 1.0 : 0.0;
        }

        if (value is System.Text.Json.JsonElement element)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Number:
                    // TryGetDouble fails only when the number cannot be held in a double; that
                    // gives null rather than an exception.
                    if (element.TryGetDouble(out var number))
                    {
                        return !double.IsNaN(number) && !double.IsInfinity(number) ? number : null;
                    }
                    return null;
                case System.Text.Json.JsonValueKind.String:
                    // A JSON string falls through to the text parsing below, so "12,5" inside JSON
                    // is read the same way as a plain string.
                    value = element.GetString();
                    break;
                case System.Text.Json.JsonValueKind.True:
                    return 1.0;
                case System.Text.Json.JsonValueKind.False:
                    return 0.0;
                default:
                    return null;
            }
        }

        var str = value?.ToString();
        if (string.IsNullOrWhiteSpace(str))
        {
            return null;
        }

        // Remove currency and percent symbols
        str = str.Replace("R$", "", StringComparison.OrdinalIgnoreCase)
            .Replace("$", "")
            .Replace("€", "")
            .Replace("%", "")
            .Trim();

        // Brazilian format: "1.234,56" -> "1234.56"
        if (str.Contains('.') && str.Contains(','))
        {
            // With both separators the dot is read as thousands and the comma as decimal, e.g. "R$
            // 1.234,56" gives 1234.56; a US-style "1,234.56" would become 1.23456.
            str = str.Replace(".", "").Replace(",", ".");
        }
        else
        {
            if (str.Contains(',') && !str.Contains('.'))
            {
                // A lone comma is read as decimal, so "1,5" is 1.5 and "1,234" is 1.234, not 1234.
                str = str.Replace(",", ".");
            }
            // Spaces are only stripped on this branch, so "1 234,56" with a dot elsewhere keeps
            // its spaces and may fail to parse.
            str = str.Replace(" ", "");
        }

        // These words are refused here because double.TryParse with the invariant culture would
        // accept them as non-finite numbers.
        if (str.Equals("NaN", StringComparison.OrdinalIgnoreCase) ||
            str.Equals("Infinity", StringComparison.OrdinalIgnoreCase) ||
            str.Equals("+Infinity", StringComparison.OrdinalIgnoreCase) ||
            str.Equals("-Infinity", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // NumberStyles.Any also accepts a thousands comma, but commas are already rewritten above,
        // so only dots and signs reach here.
        if (double.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return !double.IsNaN(parsed) && !double.IsInfinity(parsed) ? parsed : null;
        }

        return null;
    }

    /// <summary>
    /// Gera um valor numérico para contagem distinta: números mantêm o valor, demais valores usam o hash do texto.
    /// </summary>
    private double GetValueHashForCountDistinct(object? value)
    {
        if (value == null)
        {
            // A null value gets its own key, so null counts as one distinct value alongside the
            // others.
            return double.MinValue;
        }

        var numeric = ConvertToDouble(value);
        if (numeric.HasValue)
        {
            return numeric.Value;
        }

        // string.GetHashCode is randomized per process on .NET, so these keys only match within
        // one run; they are never meant to leave the accumulator.
        var hash = (value.ToString() ?? "").GetHashCode();
        if (hash < 0)
        {
            // The hash is shifted past 1e9 so text hashes sit apart from small numeric values,
            // which pass through unchanged; a negative hash is flipped first, so -5 and 5 map to
            // the same key 1000000005. Text whose hash lands on the same key counts once.
            return hash * -1 + 1e9;
        }
        return hash + 1e9;
    }
    
    /// <summary>
    /// Aggregation accumulator that mimics Java's accumulator behavior.
    /// Always enables all aggregations for each category to match Java output exactly.
    /// </summary>
    private class AggregationAccumulator
    {
        private readonly List<double?> _values = new();
        private readonly List<DateTime> _dates = new();
        private readonly bool _hasValueField;
        private DateTime _firstDate;

        /// <summary>
        /// The first date is stored but no result reads it.
        /// </summary>
        public AggregationAccumulator(DateTime firstDate, bool hasValueField)
        {
            _firstDate = firstDate;
            _hasValueField = hasValueField;
        }

        /// <summary>
        /// False when every added value was null; ProcessPeriod uses this to drop period entries
        /// that only saw nulls.
        /// </summary>
        public bool HasAnyValue => _values.Any(v => v.HasValue);

        public void AddValue(double? value, DateTime date)
        {
            _values.Add(value);
            _dates.Add(date);
        }

        public double GetFinalValue(AggregationType aggType)
        {
            var numericValues = _values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            
            return aggType switch
            {
                // Basic aggregations
                AggregationType.Sum => CalculateSum(numericValues),
                AggregationType.Average => CalculateAverage(numericValues),
                AggregationType.Count => _hasValueField ? CalculateCountDistinct(numericValues) : _values.Count,
                AggregationType.CountDistinct => _hasValueField ? CalculateCountDistinct(numericValues) : _values.Count,
                AggregationType.Min => numericValues.Count > 0 ? numericValues.Min() : 0,
                AggregationType.Max => numericValues.Count > 0 ? numericValues.Max() : 0,
                AggregationType.Median => CalculateMedian(numericValues),
                
                // Date-based aggregations
                AggregationType.First => GetFirstRegisterValue(_values, _dates),
                AggregationType.Last => GetLastRegisterValue(_values, _dates, false),
                AggregationType.CountAverage => CalculateAverage(numericValues),
                AggregationType.CountLast => CalculateCountLast(_values, _dates),
                AggregationType.SumLast => CalculateSumLast(_values, _dates),
                AggregationType.CountFirstOne => GetFirstRegisterValue(_values, _dates),
                AggregationType.GetLastRegisterValue => GetLastRegisterValue(_values, _dates, _hasValueField),
                _ => 0
            };
        }
        
        private double CalculateSum(List<double> values)
        {
            return values.Sum();
        }
        
        /// <summary>
        /// Calculates average - matches Java behavior.
        /// </summary>
        private double CalculateAverage(List<double> values)
        {
            // An empty list gives 0 rather than the exception Enumerable.Average throws on an
            // empty sequence.
            return values.Count > 0 ? values.Average() : 0;
        }
        
        /// <summary>
        /// Calculates count distinct by value.
        /// -0 is normalized to 0 before counting.
        /// </summary>
        private double CalculateCountDistinct(List<double> values)
        {
            var uniqueValues = new HashSet<double>();
            foreach (var value in values)
            {
                // Comparing -0.0 == 0.0 is true, so this folds negative zero into positive zero
                // before hashing; without it HashSet<double> would count -0 and 0 as two values.
                var normalizedValue = value == 0.0 ? 0.0 : value;
                uniqueValues.Add(normalizedValue);
            }
            // Match Java: (double) values.distinct().count()
            return uniqueValues.Count;
        }
        
        private double CalculateMedian(List<double> values)
        {
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(v => v).ToList();
            var mid = sorted.Count / 2;
            // Even count averages the two middle values, e.g. 1, 3, 8, 10 gives (3 + 8) / 2 = 5.5.
            return sorted.Count % 2 == 0
                ? (sorted[mid - 1] + sorted[mid]) / 2.0
                : sorted[mid];
        }
        
        /// <summary>
        /// Calculates countLast - counts items in the last date period.
        /// </summary>
        private double CalculateCountLast(List<double?> values, List<DateTime> dates)
        {
            if (values.Count == 0 || dates.Count == 0)
                return 0;

            var paired = Math.Min(values.Count, dates.Count);
            var lastDateValue = dates.Max().Date; // Compare dates, not datetimes
            double count = 0;

            for (int i = 0; i < paired; i++)
            {
                // Compares calendar days only, so every row on the latest day counts, whatever its
                // time; e.g. rows at 08:00 and 17:00 on the last day give 2.
                if (dates[i].Date == lastDateValue)
                {
                    if (values[i].HasValue)
                        count += 1; // Each item counts as 1
                }
            }

            return count;
        }
        
        /// <summary>
        /// Calculates sumLast - sum of values on the last date per date (not just latest datetime).
        /// Java's getSumLastRegisterValue uses HashMap to overwrite when datetime is greater.
        /// </summary>
        private double CalculateSumLast(List<double?> values, List<DateTime> dates)
        {
            if (values.Count == 0 || dates.Count == 0)
                return 0;

            // Group by date (not datetime) to get last value per date
            // Java uses HashMap which overwrites when datetime is greater
            var paired = Math.Min(values.Count, dates.Count);
            var latestByDate = new Dictionary<DateTime, (DateTime FullDate, double? Value)>();

            for (int i = 0; i < paired; i++)
            {
                var dateKey = dates[i].Date;
                var fullDate = dates[i];
                var value = values[i];
                
                // An equal timestamp also overwrites, so among rows with the same exact time the
                // later-added row wins; only one value per calendar day is summed.
                if (!latestByDate.TryGetValue(dateKey, out var existing) ||
                    fullDate > existing.FullDate ||
                    (fullDate == existing.FullDate)) // Java's HashMap.put overwrites
                {
                    latestByDate[dateKey] = (fullDate, value);
                }
            }

            // Sum all the latest values per date
            return latestByDate.Values.Where(entry => entry.Value.HasValue).Sum(entry => entry.Value!.Value);
        }
        
        /// <summary>
        /// Gets first register value - matches Java behavior.
        /// </summary>
        private double GetFirstRegisterValue(List<double?> values, List<DateTime> dates)
        {
            if (values.Count == 0 || dates.Count == 0)
                return 0;

            var minDate = dates.Min();
            // FindIndex returns the first row at the earliest timestamp, so ties keep the row
            // added first.
            var index = dates.FindIndex(d => d == minDate);

            if (index >= 0 && index < values.Count)
            {
                var actualValue = values[index];
                if (actualValue.HasValue)
                {
                    // A null at the earliest timestamp returns 0 rather than looking for the next
                    // dated value.
                    return actualValue.Value;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Gets last register value - matches Java behavior exactly.
        /// Java's getLastRegisterValue filters values by when (max date), then by distinct if needed.
        /// </summary>
        private double GetLastRegisterValue(List<double?> values, List<DateTime> dates, bool distinctByValue)
        {
            if (values.Count == 0 || dates.Count == 0)
                return 0;

            // Pair values with dates (Java: for loop pairing v and when)
            var paired = Math.Min(values.Count, dates.Count);
            
            // Find max date (Java: first pass to find max date)
            var lastDateValue = dates.Max();
            
            // Filter values by when == lastDateValue (Java: second pass)
            var filteredValues = new List<double>();
            for (int i = 0; i < paired; i++)
            {
                // Matches the full timestamp, not the calendar day, unlike CalculateCountLast;
                // rows sharing the latest day but at an earlier time are left out.
                if (dates[i] == lastDateValue)
                {
                    var actualValue = values[i];
                    if (actualValue.HasValue)
                        filteredValues.Add(actualValue.Value);
                }
            }

            if (filteredValues.Count == 0)
                return 0;

            // If not distinctByValue, return last value (Java's .last())
            if (!distinctByValue)
                return filteredValues.Last();

            // For distinctByValue:
            // Java: filteredValues.stream().distinct().collect(Collectors.toList())
            // Then: distinctValues.stream().reduce((first, second) -> second).orElse(...)
            // This preserves the order of first occurrences, then takes the last one
            var distinctValues = new List<double>();
            var seen = new HashSet<double>();
            foreach (var val in filteredValues)
            {
                // Normalize -0 to 0 for proper comparison
                var normalizedVal = val == 0.0 ? 0.0 : val;
                if (seen.Add(normalizedVal))
                {
                    // The original sign is kept in the list, so if -0 came first it is what gets
                    // returned.
                    distinctValues.Add(val); // Keep original value (could be -0 or +0)
                }
            }
            
            // Java's reduce((first, second) -> second) returns the last element
            return distinctValues.LastOrDefault();
        }
    }
}
