/*
 * Converts an enum to and from JSON strings, using a member's JsonPropertyName when present and
 * its field name otherwise. The constructor builds both lookup maps once by reflection. Reading
 * ignores case and rejects unknown or null strings with JsonException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class JsonEnumMemberJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly Dictionary<T, string> _enumToString = new();
    /// <summary>
    /// Because case is ignored, 'Red' and 'red' read as the same value; if two names differ only in
    /// case, the later field wins.
    /// </summary>
    private readonly Dictionary<string, T> _stringToEnum = new(StringComparer.OrdinalIgnoreCase);

    public JsonEnumMemberJsonConverter()
    {
        foreach (var enumMemberField in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var enumValue = (T) enumMemberField.GetValue(null)!;
            var jsonPropertyNameAttribute = enumMemberField.GetCustomAttribute<JsonPropertyNameAttribute>();
            var jsonPropertyName = jsonPropertyNameAttribute?.Name ?? enumMemberField.Name;

            _enumToString[enumValue] = jsonPropertyName;
            _stringToEnum[jsonPropertyName] = enumValue;
        }
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var readString = reader.GetString();
        if (readString != null && _stringToEnum.TryGetValue(readString, out T returnValue))
        {
            return returnValue;
        }

        throw new JsonException($"Unable to convert \"{readString}\" to enum {typeof(T)}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Values with no member, such as (T)42 or combined flags, fall back to ToString, so 42 is
        // written as "42".
        var jsonValue = _enumToString.TryGetValue(value, out var jsonPropertyName) ? jsonPropertyName : value.ToString();
        writer.WriteStringValue(jsonValue);
    }
}
