namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something a sign-in or session hands to the user-action life cycle to show or act on.
/// </summary>
public interface IConsumable;

/// <summary>
/// Answers the remedies a gateway asks for.
/// </summary>
public interface IRemedyActionHandler;
