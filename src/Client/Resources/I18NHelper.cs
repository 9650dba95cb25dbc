using System.Globalization;
using System.Text.Json;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up user-facing texts by key in the embedded resource of the chosen language, falling back
/// to English and then to the key itself.
/// </summary>
public static class I18NHelper
{
    private const string DefaultLanguage = "en";
    private static Dictionary<string, string> _english = Load(DefaultLanguage)!;
    private static Dictionary<string, string> _current = _english;

    public static string Localize(string key)
        => _current.TryGetValue(key, out var text) || _english.TryGetValue(key, out text) ? text : key;

    /// <summary>
    /// Chooses the language of a locale such as "de-DE"; a language without texts falls back to
    /// English.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        string language;
        try
        {
            language = CultureInfo.GetCultureInfo(locale).TwoLetterISOLanguageName;
        }
        catch (CultureNotFoundException)
        {
            language = DefaultLanguage;
        }

        _current = Load(language) ?? _english;
    }

    private static Dictionary<string, string>? Load(string language)
    {
        using var stream = typeof(I18NHelper).Assembly.GetManifestResourceStream($"Shared.Client.Resources.{language}.json");
        return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
