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
