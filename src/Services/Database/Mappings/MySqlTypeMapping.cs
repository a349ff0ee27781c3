using System;
using System.Collections.Generic;

namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Mapeamento de tipos MySQL/MariaDB para tipos JavaScript
    /// </summary>
    public static class MySqlTypeMapping
    {
        // Mapeamento de tipos MySQL para tipos JavaScript
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            // Tipos numéricos inteiros
            { "int", "number" },
            { "bigint", "number" },
            { "smallint", "number" },
            { "mediumint", "number" },
            { "tinyint", "number" },

            // Tipos numéricos decimais
            { "decimal", "number" },
            { "float", "number" },
            { "double", "number" },

            // Tipos de texto
            { "varchar", "string" },
            { "char", "string" },
            { "text", "string" },
            { "tinytext", "string" },
            { "mediumtext", "string" },
            { "longtext", "string" },

            // Tipos de data/hora
            { "date", "Date" },
            { "datetime", "Date" },
            { "timestamp", "Date" },
            { "time", "string" },
            { "year", "number" },

            // Tipos especiais
            { "enum", "string" },
            { "set", "string" },
            { "json", "Object" },

            // Tipos binários
            { "blob", "Buffer" },
            { "longblob", "Buffer" },
            { "mediumblob", "Buffer" },
            { "tinyblob", "Buffer" },
            { "binary", "Buffer" },
            { "varbinary", "Buffer" },

            // Tipos lógicos
            { "bit", "boolean" },
            { "boolean", "boolean" }
        };

        /// <summary>
        /// Mapeia um tipo MySQL para um tipo JavaScript
        /// </summary>
        public static string MapToJsType(string mysqlType)
        {
            // Null, empty or blank type names fall back to "string", the same value used for any
            // type not in the table.
            if (string.IsNullOrWhiteSpace(mysqlType))
                return "string";

            // Lowercasing is redundant with the case-insensitive dictionary, and a name with a
            // size suffix such as "varchar(255)" still misses the table and maps to "string".
            var normalizedType = mysqlType.ToLowerInvariant();

            // Unknown types map to "string" so the client always gets a displayable type instead
            // of an error.
            return TypeMapping.TryGetValue(normalizedType, out var jsType) ? jsType : "string";
        }
    }
}
