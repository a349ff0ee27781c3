using System;
using System.Collections.Generic;

namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Mapeamento de tipos PostgreSQL/Npgsql para tipos JavaScript
    /// </summary>
    public static class PostgresTypeMapping
    {
        // Mapeamento de tipos PostgreSQL para tipos JavaScript
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            // Tipos numéricos inteiros
            { "int2", "number" },      // smallint
            { "int4", "number" },      // integer
            { "int8", "number" },      // bigint
            
            // Tipos numéricos decimais
            { "float4", "number" },    // real
            { "float8", "number" },    // double precision
            { "numeric", "number" },   // decimal
            { "decimal", "number" },   // alias para numeric
            { "money", "number" },     // money
            
            // Tipos de texto
            { "char", "string" },      // character
            { "bpchar", "string" },    // blank-padded char
            { "varchar", "string" },   // character varying
            { "text", "string" },      // text
            { "name", "string" },      // internal type for identifiers
            
            // Tipos de data/hora
            { "date", "Date" },
            { "time", "string" },      // time without time zone
            { "timetz", "string" },    // time with time zone
            { "timestamp", "Date" },   // timestamp without time zone
            { "timestamp without time zone", "Date" },
            { "timestamp with time zone", "Date" },
            { "timestamptz", "Date" }, // alias
            { "interval", "string" },  // time interval
            
            // Tipos lógicos
            { "bool", "boolean" },
            { "boolean", "boolean" },
            
            // Tipos JSON/JSONB
            { "json", "Object" },
            { "jsonb", "Object" },
            
            // UUID
            { "uuid", "string" },
            
            // Arrays
            { "_int2", "number[]" },
            { "_int4", "number[]" },
            { "_int8", "number[]" },
            { "_float4", "number[]" },
            { "_float8", "number[]" },
            { "_numeric", "number[]" },
            { "_varchar", "string[]" },
            { "_text", "string[]" },
            { "_bool", "boolean[]" },
            
            // Tipos geométricos
            { "point", "Object" },
            { "line", "Object" },
            { "lseg", "Object" },
            { "box", "Object" },
            { "path", "Object" },
            { "polygon", "Object" },
            { "circle", "Object" },
            
            // Tipos de rede
            { "cidr", "string" },
            { "inet", "string" },
            { "macaddr", "string" },
            
            // Bit strings
            { "bit", "string" },
            { "varbit", "string" },
            
            // XML
            { "xml", "string" },
            
            // Ranges
            { "int4range", "Object" },
            { "numrange", "Object" },
            { "tsrange", "Object" },
            { "tstzrange", "Object" },
            { "daterange", "Object" },
            
            // Binary data
            { "bytea", "Buffer" }
        };

        /// <summary>
        /// Mapeia um tipo PostgreSQL para um tipo JavaScript
        /// </summary>
        public static string MapToJsType(string pgTypeName)
        {
            // Null, empty or whitespace type names default to "string", like any unmapped type.
            if (string.IsNullOrWhiteSpace(pgTypeName))
                return "string";

            // Npgsql array names carry a leading underscore, so "_int4" maps to "number[]" while
            // an unlisted array such as "_uuid" falls back to plain "string".
            var normalizedType = pgTypeName.ToLowerInvariant();

            // Lookup is exact apart from case, so a name with a modifier like "varchar(20)" or
            // "numeric(10,2)" is not matched and becomes "string".
            return TypeMapping.TryGetValue(normalizedType, out var jsType) ? jsType : "string";
        }
    }
}
