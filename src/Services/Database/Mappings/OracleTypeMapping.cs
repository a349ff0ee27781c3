using System;
using System.Collections.Generic;

namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Mapeamento de tipos Oracle para tipos JavaScript
    /// </summary>
    public static class OracleTypeMapping
    {
        // Mapeamento de tipos Oracle para tipos JavaScript
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            // Tipos numéricos
            { "NUMBER", "number" },
            { "INTEGER", "number" },
            { "INT", "number" },
            { "SMALLINT", "number" },
            { "BINARY_FLOAT", "number" },
            { "BINARY_DOUBLE", "number" },
            { "FLOAT", "number" },
            { "REAL", "number" },
            { "DECIMAL", "number" },
            { "NUMERIC", "number" },

            // Tipos de texto
            { "VARCHAR2", "string" },
            { "VARCHAR", "string" },
            { "CHAR", "string" },
            { "NCHAR", "string" },
            { "NVARCHAR2", "string" },
            { "CLOB", "string" },
            { "NCLOB", "string" },
            { "LONG", "string" },

            // Tipos de data/hora
            { "DATE", "Date" },
            { "TIMESTAMP", "Date" },
            { "TIMESTAMP WITH TIME ZONE", "Date" },
            { "TIMESTAMP WITH LOCAL TIME ZONE", "Date" },
            { "INTERVAL YEAR TO MONTH", "string" },
            { "INTERVAL DAY TO SECOND", "string" },

            // Tipos binários
            { "BLOB", "Buffer" },
            { "BFILE", "Buffer" },
            { "RAW", "Buffer" },
            { "LONG RAW", "Buffer" },

            // Outros tipos
            { "XMLTYPE", "string" },
            { "ROWID", "string" },
            { "UROWID", "string" }
        };

        /// <summary>
        /// Mapeia um tipo Oracle para um tipo JavaScript
        /// </summary>
        public static string MapToJsType(string oracleType)
        {
            // Blank or missing Oracle type names are treated as text, matching the fallback for
            // unmapped types.
            if (string.IsNullOrWhiteSpace(oracleType))
                return "string";

            // Remove informações de tamanho entre parênteses (ex: NUMBER(10), VARCHAR2(100))
            var normalizedType = oracleType.ToUpperInvariant()
                                           .Split('(')[0]
                                           .Trim();

            // Only the part before the first parenthesis is looked up, so "NUMBER(10,2)" becomes
            // "NUMBER" and maps to "number"; anything not in the table maps to "string".
            return TypeMapping.TryGetValue(normalizedType, out var jsType) ? jsType : "string";
        }
    }
}
