using System.Globalization;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Classe utilitária para conversão de valores de campos com base no tipo
/// </summary>
public static class FieldValueConverter
{
    /// <summary>
    /// Converte um valor bruto para o tipo especificado
    /// </summary>
    public static object? ConvertValue(object? value, Models.FieldValueType? fieldType)
    {
        // Null input or an unset type returns the value unchanged; any conversion exception also
        // falls back to the original value.
        if (value == null || !fieldType.HasValue)
            return value;

        try
        {
            switch (fieldType.Value)
            {
                case Models.FieldValueType.Number:
                case Models.FieldValueType.Currency:
                case Models.FieldValueType.Decimal:
                    return ParseNumber(value);

                case Models.FieldValueType.Date:
                case Models.FieldValueType.Time:
                    return ParseDate(value);

                case Models.FieldValueType.Boolean:
                    return ParseBoolean(value);

                case Models.FieldValueType.MultipleChoice:
                case Models.FieldValueType.SingleChoice:
                case Models.FieldValueType.Text:
                case Models.FieldValueType.List:
                    // Choice and list types are flattened to their string form.
                    return value?.ToString() ?? string.Empty;

                default:
                    return value;
            }
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// Converte valor para número
    /// </summary>
    public static double? ParseNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Remove espaços e caracteres especiais comuns
        var cleaned = value.Replace(" ", "").Replace("R$", "").Replace("$", "");

        // Vírgula sem ponto é separador decimal ("2,5" → 2.5)
        if (!cleaned.Contains('.'))
            cleaned = cleaned.Replace(',', '.');

        // Tenta parse direto
        if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            return result;

        // Tenta com pt-BR culture
        if (double.TryParse(cleaned, NumberStyles.Any, new CultureInfo("pt-BR"), out result))
            return result;

        return null;
    }

    /// <summary>
    /// Converte valor para número (com object)
    /// </summary>
    private static double? ParseNumber(object? value)
    {
        if (value == null)
            return null;

        // Try direct numeric conversion first (faster path)
        if (value is double d)
            return d;
        
        // Other numeric types, such as short or byte, fall through to string parsing.
        if (value is int || value is long || value is decimal || value is float)
            return Convert.ToDouble(value);

        return ParseNumber(value.ToString());
    }

    /// <summary>
    /// Converte data serial (número) do Google Sheets para DateTime
    /// Datas no Google Sheets são armazenadas como números seriais
    /// - Epoch base: 30/12/1899
    /// </summary>
    public static DateTime? ConvertSerialDateToDateTime(double serialDate)
    {
        // Validação de range válido para datas de negócio
        // Range: ~20000 (1954) a ~60000 (2064)
        if (serialDate > 20000 && serialDate < 60000)
        {
            try
            {
                // Usa FromOADate que é a forma correta de converter datas OLE/Excel
                // OADate representa dias a partir de 30/12/1899
                return DateTime.FromOADate(serialDate);
            }
            catch
            {
                // Fallback: cálculo manual se FromOADate falhar
                try
                {
                    var basedate = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The manual base is 1900-01-01 with serial - 1, which is two days off the
                    // 1899-12-30 base and marked UTC, unlike FromOADate.
                    return basedate.AddDays(serialDate - 1);
                }
                catch
                {
                    return null;
                }
            }
        }
        
        // Fora do range: tenta como OADate
        try
        {
            // Out-of-range numbers are still accepted when they land in years 1900 to 2200, so
            // small values like 100 become dates in 1900; a fraction of a day below one is a time
            // (0.5 = 12:00 on 30/12/1899), as spreadsheets store times.
            var dt = DateTime.FromOADate(serialDate);
            // Valida se é data razoável moderna (1900-2200) ou hora
            if ((dt.Year >= 1900 && dt.Year <= 2200) || (serialDate >= 0 && serialDate < 1))
            {
                return dt;
            }
        }
        catch { }
        
        return null;
    }

    /// <summary>
    /// Verifica se um valor parece ser uma data serial do Google Sheets
    /// </summary>
    public static bool LooksLikeGoogleSheetsDate(object? value)
    {
        if (value == null) return false;
        
        double numVal;
        if (value is double d) numVal = d;
        else if (value is int i) numVal = i;
        else if (value is long l) numVal = l;
        else if (value is decimal dec) numVal = (double)dec;
        else if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) numVal = parsed;
        else return false;
        
        // Range típico para datas modernas em serial
        return numVal > 20000 && numVal < 60000;
    }

    /// <summary>
    /// Converte valor para data
    /// </summary>
    public static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var formats = new[]
        {
            "dd/MM/yyyy",
            "dd/MM/yyyy HH:mm:ss",
            "MM/dd/yyyy",
            "MM/dd/yyyy HH:mm:ss",
            "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ",
            "yyyy/MM/dd"
        };

        var culture = new CultureInfo("pt-BR");

        // Exact formats are tried in order, so an ambiguous "03/04/2024" is read day-first as 3
        // April.
        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(value, format, culture, DateTimeStyles.None, out var result))
                return result;
        }

        // Tenta parse genérico
        if (DateTime.TryParse(value, culture, DateTimeStyles.None, out var parsed))
            return parsed;

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// Converte valor para data (com object)
    /// </summary>
    private static DateTime? ParseDate(object? value)
    {
        if (value == null)
            return null;

        // Se já é DateTime, retorna
        if (value is DateTime dt)
            return dt;

        // Detecta e converte números seriais de data do Google Sheets
        if (value is double doubleVal)
        {
            var converted = ConvertSerialDateToDateTime(doubleVal);
            if (converted.HasValue)
                return converted;
        }

        // Se é número (provavelmente serial date do Google Sheets)
        if (value is int intVal)
        {
            var converted = ConvertSerialDateToDateTime(intVal);
            if (converted.HasValue)
                return converted;
        }

        if (value is long longVal)
        {
            var converted = ConvertSerialDateToDateTime(longVal);
            if (converted.HasValue)
                return converted;
        }
        
        if (value is decimal decVal)
        {
            var converted = ConvertSerialDateToDateTime((double)decVal);
            if (converted.HasValue)
                return converted;
        }
        
        // Tenta como string (pode ser número serial em string)
        var strVal = value.ToString();
        // A numeric string is tried as a serial before date parsing, so "45000" becomes a date
        // rather than failing.
        if (!string.IsNullOrWhiteSpace(strVal) && double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out var strDouble))
        {
            var converted = ConvertSerialDateToDateTime(strDouble);
            if (converted.HasValue)
                return converted;
        }

        // Tenta parse de string normal
        return ParseDate(strVal);
    }

    /// <summary>
    /// Converte valor para booleano
    /// </summary>
    public static bool? ParseBoolean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Matching is on the lowercase trimmed text; unrecognized words give null rather than
        // false.
        var lower = value.ToLower().Trim();
        if (lower == "true" || lower == "1" || lower == "sim" || lower == "yes" || lower == "verdadeiro")
            return true;
        if (lower == "false" || lower == "0" || lower == "não" || lower == "no" || lower == "falso")
            return false;

        return null;
    }

    /// <summary>
    /// Converte valor para booleano (com object)
    /// </summary>
    private static bool? ParseBoolean(object? value)
    {
        if (value == null)
            return null;

        if (value is bool b)
            return b;

        return ParseBoolean(value.ToString());
    }
}
