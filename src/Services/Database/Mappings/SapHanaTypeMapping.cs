/*
 * Maps a SAP HANA column type name to a JavaScript type name. It tries an exact, case-insensitive
 * lookup in TypeMapping first, then substring checks for names with a size or other suffix, and
 * returns "string" for anything left.
 */
using System;
using System.Collections.Generic;

namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Mapeamento de tipos SAP HANA para tipos JavaScript
    /// </summary>
    public static class SapHanaTypeMapping
    {
        // Mapeamento de tipos SAP HANA para tipos JavaScript
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            // Tipos numéricos inteiros
            { "TINYINT", "number" },
            { "SMALLINT", "number" },
            { "INTEGER", "number" },
            { "BIGINT", "number" },

            // Tipos numéricos decimais
            { "DECIMAL", "number" },
            { "REAL", "number" },
            { "DOUBLE", "number" },
            { "BINARYFLOAT", "number" },
            { "BINARYDOUBLE", "number" },

            // Tipos lógicos
            { "BOOLEAN", "boolean" },

            // Tipos de texto
            { "VARCHAR", "string" },
            { "NVARCHAR", "string" },
            { "NCHAR", "string" },
            { "ALPHANUM", "string" },
            { "SHORTTEXT", "string" },
            { "TEXT", "string" },
            { "CLOB", "string" },
            { "NCLOB", "string" },

            // Tipos de data/hora
            { "DATE", "Date" },
            { "TIME", "string" },
            { "TIMESTAMP", "Date" },
            { "SECONDDATE", "Date" },
            { "SECONDTIME", "string" },
            { "LONGDATE", "Date" },

            // Tipos binários
            { "BINARY", "Buffer" },
            { "VARBINARY", "Buffer" },
            { "BLOB", "Buffer" },

            // Tipos especiais
            { "ST_GEOMETRY", "Object" },
            { "ST_POINT", "Object" },
            { "JSON", "Object" }
        };

        /// <summary>
        /// Mapeia um tipo HANA para um tipo JavaScript
        /// </summary>
        public static string MapToJsType(string hanaType)
        {
            // Null, empty or blank type names map to "string".
            if (string.IsNullOrWhiteSpace(hanaType))
                return "string";

            // Upper-casing matters for the Contains checks below, which are case-sensitive; the
            // dictionary lookup would match either case.
            var normalizedType = hanaType.ToUpperInvariant();

            // Verificar mapeamento direto
            if (TypeMapping.TryGetValue(normalizedType, out var jsType))
                return jsType;

            // Heurísticas para tipos com tamanho definido
            if (normalizedType.Contains("CHAR") || normalizedType.Contains("VARCHAR") ||
                normalizedType.Contains("TEXT") || normalizedType.Contains("CLOB"))
                return "string";

            // Text checks run first, so any name containing CHAR, TEXT or CLOB is a string before
            // INT is tested; "DECIMAL(18,2)" misses the dictionary and lands here as number.
            if (normalizedType.Contains("INT") || normalizedType.Contains("DECIMAL") ||
                normalizedType.Contains("REAL") || normalizedType.Contains("DOUBLE") ||
                normalizedType.Contains("FLOAT"))
                return "number";

            // DATE and TIMESTAMP are tested before TIME because TIMESTAMP also contains TIME, so
            // "TIMESTAMP(7)" gives Date, not string.
            if (normalizedType.Contains("DATE") || normalizedType.Contains("TIMESTAMP"))
                return "Date";

            if (normalizedType.Contains("TIME"))
                return "string";

            // "VARBINARY(16)" misses the dictionary and every earlier check, then maps to Buffer
            // here.
            if (normalizedType.Contains("BINARY") || normalizedType.Contains("BLOB"))
                return "Buffer";

            if (normalizedType.Contains("BOOLEAN"))
                return "boolean";

            // Default para tipos desconhecidos
            return "string";
        }
    }
}
