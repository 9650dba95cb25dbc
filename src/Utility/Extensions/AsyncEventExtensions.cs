/*
 * Extension form of AsyncEvent.InvokeAsync for a possibly null Func<Task> handler.
 */
namespace Shared.Utility.Extensions;

public static class AsyncEventExtensions
{
    public static Task InvokeAsync(this Func<Task>? handler) => AsyncEvent.InvokeAsync(handler);
}
