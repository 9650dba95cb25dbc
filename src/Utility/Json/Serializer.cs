/*
 * Extension and static helpers over System.Text.Json. ToJson and ToObject default to camelCase
 * property names, while ToObjectFromType, ToTypeFromObject and ToArray use the library defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Utility.Json;

public static class Serializer
{
    /// <summary>
    /// Used only when no custom options are passed; deserializing with it expects camelCase names
    /// in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultSettings = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Sets no naming policy, so passing it to ToJson writes property names as declared instead of
    /// camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true
    };

    public static string ToJson(this object data, JsonSerializerOptions customOptions = null)
        => JsonSerializer.Serialize(data, customOptions ?? DefaultSettings);

    public static T ToObject<T>(this string jsonString, JsonSerializerOptions customOptions = null)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(jsonString, customOptions ?? DefaultSettings);
        }
        catch (JsonException ex)
        {
            // The message embeds the full input text.
            throw new FormatException($"Json not formatted correctly '{jsonString}'", ex);
        }
    }

    public static object ToObjectFromType(string jsonString, Type type)
        => JsonSerializer.Deserialize(jsonString, type);

    public static T ToTypeFromObject<T>(JsonNode container)
        => JsonSerializer.Deserialize<T>(container);

    public static List<T> ToArray<T>(string jsonString )
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString);
    }
}
