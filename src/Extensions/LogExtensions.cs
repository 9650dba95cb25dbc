using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a message with the name of the logging object and the calling member.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
        => $"{debugName} [{caller}] {message}";

    /// <summary>
    /// The message of the exception followed by those of its inner exceptions.
    /// </summary>
    public static string GetMessage(this Exception e)
        => e.InnerException == null ? e.Message : $"{e.Message} ({e.InnerException.GetMessage()})";
}

public static class NetworkExtensions
{
    /// <summary>
    /// True when one of the device's DNS suffixes is the trusted one (case and a trailing dot
    /// ignored); no trusted suffix matches nothing.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix))
        {
            return false;
        }

        var match = suffixes.Any(suffix =>
            string.Equals(suffix.TrimEnd('.'), trustedDnsSuffix.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
        if (match && logWhatYouFind)
        {
            Debug.Log.Info($"Trusted DNS suffix '{trustedDnsSuffix}' found.");
        }

        return match;
    }
}
