using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action shown to the user. The user's answer raises <see cref="OnUserInput"/>, cancelling it
/// <see cref="OnCancel"/>; activating or deactivating one choice of a group raises
/// <see cref="OnActivate"/> or <see cref="OnDeactivate"/>.
/// </summary>
public abstract class UserAction : IUserAction
{
    protected UserAction(string? id = null, string? message = null, object? data = null, string? groupId = null,
        bool active = false)
    {
        Id = id ?? Guid.NewGuid().ToString();
        Message = message;
        Data = data;
        GroupId = groupId;
        Active = active;
    }

    public event OnUserInputDelegate? OnUserInput;
    public event OnActivateDelegate? OnActivate;
    public event OnDeactivateDelegate? OnDeactivate;
    public event OnCancelDelegate? OnCancel;

    public string Id { get; init; }

    public string? Message { get; init; }

    public object? Data { get; }

    /// <summary>
    /// Actions of one group are alternatives; the user answers one of them.
    /// </summary>
    public string? GroupId { get; init; }

    public bool Active { get; private set; }

    public ErrorMessage? ErrorMessage { get; set; }

    /// <summary>
    /// The class name in camel case without "Action", e.g. "credentialsLogin".
    /// </summary>
    public virtual string Type => char.ToLowerInvariant(GetType().Name[0]) + GetType().Name[1..^"Action".Length];

    public virtual void RemoveErrorMessage() => ErrorMessage = null;

    public void Respond() => OnUserInput?.Invoke();

    public void Cancel() => OnCancel?.Invoke();

    public void Activate()
    {
        Active = true;
        OnActivate?.Invoke();
    }

    public void Deactivate()
    {
        Active = false;
        OnDeactivate?.Invoke();
    }
}

/// <summary>
/// An action whose answer takes a while; <see cref="Processing"/> tells the UI it is being handled.
/// </summary>
public abstract class ProcessingAction : UserAction
{
    public bool Processing { get; set; }

    public Task SubmitWithProcessingAsync()
    {
        Processing = true;
        return SubmitAsync();
    }

    public Task SubmitAsync()
    {
        Respond();
        return Task.CompletedTask;
    }
}

/// <summary>
/// A sign-in prompt.
/// </summary>
public interface ILoginAction : IUserAction
{
    void RemoveErrorMessage();
}

/// <summary>
/// A sign-in prompt that authenticates the user at the controller.
/// </summary>
public interface IAuthenticationsAction;
