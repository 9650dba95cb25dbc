using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Something the UI shows the user and may answer: a sign-in prompt or a user action.
/// </summary>
public interface IAction
{
    string Id { get; }

    string Type { get; }

    ErrorMessage? ErrorMessage { get; set; }
}

/// <summary>
/// An action the user answers; the answer is raised as input.
/// </summary>
public interface IUserAction : IAction
{
    void Respond();
}

/// <summary>
/// How the handler that consumed a consumable asks for its action.
/// </summary>
public class ConsumableProperties;
