using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The actions pending in one session, and the links and notices it sends to the UI.
/// </summary>
public interface IActionCenter
{
    AppShortcutStore? AppShortcutStore { get; }

    event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    event WeblinkActivatedDelegate? OnSendWeblink;
    event SamlLinkDelegate? OnSendSamlLink;
    event SendCurrentStateDelegate? OnSendCurrentState;
    event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
    event Action<string, string>? OnMessageOfTheDayConfirmed;

    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string id);

    /// <summary>
    /// Shows the action, or shows it again with its changes.
    /// </summary>
    Task RequestActionAsync(IAction action);

    Task RemoveActionAsync(IAction action);

    void SendSamlLink(string url, Guid? instance);

    void ConfirmMessageOfTheDay(string collective, string message);

    Task CleanUpAsync();
}

/// <summary>
/// The session's action center as the UI's requests reach it.
/// </summary>
public interface IActionCenterSession
{
    event AutoLoginCancelledDelegate? OnAutoLoginCancelled;

    void CancelAutoLogin();

    void SendWeblink(string url);

    Task AppShortcutLaunchedAsync(string uri, string source, bool succeeded);
}

/// <summary>
/// What the UI side reads of the current session's actions.
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string id);
}
