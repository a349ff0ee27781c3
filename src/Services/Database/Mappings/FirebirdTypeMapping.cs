namespace MeasureApi.Services.Database.Mappings;

/// <summary>
/// Helper class para mapear tipos do Firebird para tipos JS/TS
/// </summary>
public static class FirebirdTypeMapping
{
    /// <summary>
    /// Mapa de tipos do Firebird para tipos JS/TS (MESMO mapeamento do SAP HANA type mapping)
    /// </summary>
    private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        // Numéricos -> number (MESMO que SAP HANA type mapping)
        { "SMALLINT", "number" },
        { "INTEGER", "number" },
        { "BIGINT", "number" },
        { "FLOAT", "number" },
        { "DOUBLE PRECISION", "number" },
        { "DECIMAL", "number" },
        { "NUMERIC", "number" },
        { "REAL", "number" },
        
        // Strings -> string (MESMO que SAP HANA type mapping)
        { "CHAR", "string" },
        { "VARCHAR", "string" },
        { "CHARACTER VARYING", "string" },
        { "NCHAR", "string" },
        { "NCHAR VARYING", "string" },
        { "NATIONAL CHARACTER", "string" },
        { "NATIONAL CHARACTER VARYING", "string" },
        { "TEXT", "string" },
        { "BLOB SUB_TYPE TEXT", "string" },
        
        // Datas -> Date (MESMO que SAP HANA type mapping)
        { "DATE", "Date" },
        { "TIME", "string" },
        { "TIMESTAMP", "Date" },
        { "TIME WITH TIME ZONE", "string" },
        { "TIMESTAMP WITH TIME ZONE", "Date" },
        
        // Booleanos -> boolean (MESMO que SAP HANA type mapping)
        { "BOOLEAN", "boolean" },
        
        // Binários -> Buffer (MESMO que SAP HANA type mapping)
        { "BLOB", "Buffer" },
        { "BLOB SUB_TYPE BINARY", "Buffer" },
        
        // Arrays -> Array (específico do Firebird)
        { "ARRAY", "Array" },
        
        // Tipos de alta precisão (específicos do Firebird)
        { "DECFLOAT", "number" },
        { "INT128", "number" }
    };

    /// <summary>
    /// Mapeia tipo do Firebird para tipo JS
    /// </summary>
    public static string MapToJsType(string firebirdType)
    {
        // Null, empty and whitespace-only types map to "string", the same result as an unknown
        // type.
        if (string.IsNullOrWhiteSpace(firebirdType))
            return "string";

        // The dictionary already ignores case, so upper-casing here only matters for the Contains
        // checks further down.
        var normalizedType = firebirdType.Trim().ToUpperInvariant();

        // Tenta match exato primeiro
        if (TypeMapping.TryGetValue(normalizedType, out var exactMatch))
            return exactMatch;

        // Tenta match parcial (ex: "VARCHAR(50)" -> "VARCHAR")
        foreach (var kvp in TypeMapping)
        {
            if (normalizedType.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        }

        // Fallback baseado em padrões comuns
        if (normalizedType.Contains("INT", StringComparison.OrdinalIgnoreCase))
            return "number";
        if (normalizedType.Contains("DECIMAL", StringComparison.OrdinalIgnoreCase) || 
            normalizedType.Contains("NUMERIC", StringComparison.OrdinalIgnoreCase))
            return "number";
        if (normalizedType.Contains("FLOAT", StringComparison.OrdinalIgnoreCase) || 
            normalizedType.Contains("DOUBLE", StringComparison.OrdinalIgnoreCase) ||
            normalizedType.Contains("REAL", StringComparison.OrdinalIgnoreCase))
            return "number";
        if (normalizedType.Contains("CHAR", StringComparison.OrdinalIgnoreCase) || 
            normalizedType.Contains("VARCHAR", StringComparison.OrdinalIgnoreCase) ||
            normalizedType.Contains("TEXT", StringComparison.OrdinalIgnoreCase))
            return "string";
        // DATE and TIMESTAMP are checked before the plain TIME rule, since "TIMESTAMP" also
        // contains "TIME".
        if (normalizedType.Contains("DATE", StringComparison.OrdinalIgnoreCase) || 
            normalizedType.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
            return "Date";
        if (normalizedType.Contains("TIME", StringComparison.OrdinalIgnoreCase))
            return "string";
        if (normalizedType.Contains("BLOB", StringComparison.OrdinalIgnoreCase))
            return "Buffer";
        if (normalizedType.Contains("BOOLEAN", StringComparison.OrdinalIgnoreCase))
            return "boolean";

        // Default fallback: string
        return "string";
    }
}
