namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// Signs a user in at a controller.
/// </summary>
public interface IControllerLoginApi;
