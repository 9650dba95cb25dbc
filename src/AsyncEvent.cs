namespace Shared;

/// <summary>
/// Raises asynchronous events: every subscribed handler runs in turn and is awaited.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handler)
    {
        if (handler == null)
        {
            return;
        }

        foreach (var single in handler.GetInvocationList().Cast<Func<Task>>())
        {
            await single().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handler, T arg)
    {
        if (handler == null)
        {
            return;
        }

        foreach (var single in handler.GetInvocationList().Cast<Func<T, Task>>())
        {
            await single(arg).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when any handler answers true; false without handlers.
    /// </summary>
    public static async Task<bool> InvokeAsync(Func<Task<bool>>? handler)
    {
        var result = false;
        if (handler == null)
        {
            return result;
        }

        foreach (var single in handler.GetInvocationList().Cast<Func<Task<bool>>>())
        {
            result |= await single().ConfigureAwait(false);
        }

        return result;
    }
}
