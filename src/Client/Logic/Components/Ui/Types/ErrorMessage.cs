/*
 * Pairs an error text with a numeric code that defaults to 0. ToString and HasError both treat a
 * null or empty text as no error.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage
{
    public ErrorMessage(string message, int code = 0)
    {
        Message = message;
        Code = code;
    }

    public string Message { get; }

    public int Code { get; }

    public override string ToString()
    {
        return string.IsNullOrEmpty(Message) ? "" : Message;
    }
}

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage? errorMessage)
    {
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
