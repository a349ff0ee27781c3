using System;
using System.Collections.Generic;

namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Mapeamento de tipos SQL Server para tipos JavaScript
    /// </summary>
    public static class SqlServerTypeMapping
    {
        // Mapeamento de tipos SQL Server para tipos JavaScript
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            // Tipos numéricos inteiros
            { "bigint", "number" },
            { "int", "number" },
            { "smallint", "number" },
            { "tinyint", "number" },

            // Tipos numéricos decimais
            { "decimal", "decimal" },
            { "numeric", "decimal" },
            { "float", "number" },
            { "real", "number" },
            { "money", "currency" },
            { "smallmoney", "currency" },

            // Tipos de texto
            { "char", "string" },
            { "varchar", "string" },
            { "text", "string" },
            { "nchar", "string" },
            { "nvarchar", "string" },
            { "ntext", "string" },

            // Tipos de data/hora
            { "date", "Date" },
            { "datetime", "Date" },
            { "datetime2", "Date" },
            { "smalldatetime", "Date" },
            { "datetimeoffset", "Date" },
            { "time", "string" },

            // Tipos lógicos
            { "bit", "boolean" },

            // Tipos binários
            { "binary", "Buffer" },
            { "varbinary", "Buffer" },
            { "image", "Buffer" },

            // Tipos especiais
            { "uniqueidentifier", "string" },
            { "xml", "string" },
            { "sql_variant", "any" },
            { "timestamp", "Buffer" },
            { "hierarchyid", "string" },
            { "geometry", "Object" },
            { "geography", "Object" }
        };

        /// <summary>
        /// Mapeia um tipo SQL Server para um tipo JavaScript
        /// </summary>
        public static string MapToJsType(string sqlServerType)
        {
            // Blank or missing SQL Server type names map to "string".
            if (string.IsNullOrWhiteSpace(sqlServerType))
                return "string";

            // Besides the JavaScript types, this table can return "decimal", "currency" and "any",
            // so consumers must handle those values too.
            var normalizedType = sqlServerType.ToLowerInvariant();

            // Unlisted types, including names with a size such as "nvarchar(50)", map to "string".
            return TypeMapping.TryGetValue(normalizedType, out var jsType) ? jsType : "string";
        }
    }
}
