using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>
/// Provide methods for dealing with JSON in a safe way.
/// </summary>
public static class SafeJson
{
    /// <returns>A normalized JSON string representing the contents of <paramref name="json"/>,
    /// or null if the contents of <paramref name="json"/> is not valid JSON.</returns>
    public static string? TryNormalize(string json)
    {
        // Blank input is treated as invalid JSON instead of letting Parse throw.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var obj = JsonDocument.Parse(json);
            // Re-serializing the root element removes whitespace and formatting differences, so
            // equal documents compare as equal strings.
            return JsonSerializer.Serialize(obj.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
