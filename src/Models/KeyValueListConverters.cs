/*
 * Two JSON converters, one for System.Text.Json and one for Newtonsoft.Json, read a list of
 * KeyValueDto from either an array of key/value objects or a flat object whose property names are
 * the keys. Every value is turned into a string. Both converters always write the array form, so
 * data read from the object form is written back as an array. Both also return null instead of an
 * empty list when nothing usable was read, so an empty list written as [] reads back as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeasureApi.Models;

/// <summary>
/// Conversor JSON para lista de KeyValueDto.
/// Suporta dois formatos:
/// - Array: [{"key": "campo", "value": "valor"}, ...] - usado em uploads novos
/// - Objeto: {"campo": "valor", ...} - usado em arquivos salvos antigos
/// Itens sem key são ignorados.
/// </summary>
public class KeyValueListJsonConverter : System.Text.Json.Serialization.JsonConverter<List<KeyValueDto>>
{
    /// <summary>
    /// The reader arrives on the first token of the value and must be left on its last token. Both
    /// loops stop on the matching EndArray or EndObject. Any other starting token, such as a bare
    /// string, falls through both branches and yields null.
    /// </summary>
    public override List<KeyValueDto>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        var result = new List<KeyValueDto>();

        // Example: [{"key":"a","value":1},{"value":"x"}] gives one item, a = "1". The second
        // object has no key and is dropped.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Formato array: [{"key": "campo", "value": "valor"}, ...]
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                    break;

                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    var item = new KeyValueDto();
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonTokenType.EndObject)
                            break;

                        if (reader.TokenType == JsonTokenType.PropertyName)
                        {
                            // Lower-casing lets "key", "Key" and "KEY" all match. Other property
                            // names are read and ignored.
                            var propName = reader.GetString()?.ToLowerInvariant();
                            // Moves onto the value token. When that token starts a nested object
                            // or array, ReadValue skips it entirely so the next Read lands on the
                            // following property.
                            reader.Read();
                            var propValue = ReadValue(ref reader);

                            if (propName == "key")
                                item.Key = propValue;
                            else if (propName == "value")
                                item.Value = propValue;
                        }
                    }
                    if (!string.IsNullOrEmpty(item.Key))
                        result.Add(item);
                }
            }
        }
        else if (reader.TokenType == JsonTokenType.StartObject)
        {
            // Formato objeto: {"campo": "valor", ...}
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    break;

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var propName = reader.GetString() ?? "";
                    reader.Read();
                    var propValue = ReadValue(ref reader);
                    // In the object form, a property with an empty name is skipped.
                    if (!string.IsNullOrEmpty(propName))
                        result.Add(new KeyValueDto { Key = propName, Value = propValue });
                }
            }
        }

        // Returns null instead of an empty list.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Valor como texto, nos dois formatos: números na cultura invariante; objetos e arrays viram "".
    /// </summary>
    private static string ReadValue(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString() ?? "",
        JsonTokenType.Number => reader.TryGetInt64(out var l) ? l.ToString() : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        JsonTokenType.Null => "",
        _ => SkipValue(ref reader)
    };

    private static string SkipValue(ref Utf8JsonReader reader)
    {
        // Skip moves the reader to the matching end token of the nested value, so the caller's
        // loop continues after it.
        reader.Skip();
        return "";
    }

    /// <summary>
    /// Always writes the array form, with "key" before "value".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<KeyValueDto>? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var item in value)
        {
            writer.WriteStartObject();
            writer.WriteString("key", item.Key);
            writer.WriteString("value", item.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}

/// <summary>
/// Conversor Newtonsoft.Json para lista de KeyValueDto.
/// Suporta dois formatos:
/// - Array: [{"key": "campo", "value": "valor"}, ...] - usado em uploads novos
/// - Objeto: {"campo": "valor", ...} - usado em arquivos salvos antigos
/// Itens sem key são ignorados.
/// </summary>
public class KeyValueListNewtonsoftConverter : Newtonsoft.Json.JsonConverter<List<KeyValueDto>>
{
    /// <summary>
    /// JArray.Load and JObject.Load consume the whole value, which leaves the reader positioned
    /// after it. existingValue is ignored.
    /// </summary>
    public override List<KeyValueDto>? ReadJson(JsonReader reader, Type objectType, List<KeyValueDto>? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var result = new List<KeyValueDto>();

        if (reader.TokenType == JsonToken.StartArray)
        {
            // Formato array: [{"key": "campo", "value": "valor"}, ...]
            var array = JArray.Load(reader);
            foreach (var token in array)
            {
                if (token is JObject obj)
                {
                    // Only the exact spellings "key" and "Key" are tried, in that order. A nested
                    // object or array value becomes its JSON text rather than "".
                    var key = obj["key"]?.ToString() ?? obj["Key"]?.ToString() ?? "";
                    var value = obj["value"]?.ToString() ?? obj["Value"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(key))
                        result.Add(new KeyValueDto { Key = key, Value = value });
                }
            }
        }
        else if (reader.TokenType == JsonToken.StartObject)
        {
            // Formato objeto: {"campo": "valor", ...}
            var obj = JObject.Load(reader);
            foreach (var prop in obj.Properties())
            {
                // JValue values are formatted with the invariant culture, so 1.5 becomes "1.5".
                // Non-scalar values become their JSON text. Unlike the System.Text.Json reader, an
                // empty property name is kept here.
                result.Add(new KeyValueDto { Key = prop.Name, Value = (prop.Value as JValue)?.ToString(CultureInfo.InvariantCulture) ?? prop.Value?.ToString() ?? "" });
            }
        }

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Mirrors the System.Text.Json writer: always an array of {"key","value"} objects.
    /// </summary>
    public override void WriteJson(JsonWriter writer, List<KeyValueDto>? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteStartArray();
        foreach (var item in value)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("key");
            writer.WriteValue(item.Key);
            writer.WritePropertyName("value");
            writer.WriteValue(item.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
