using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// PENDING: the UI side's notifications.
/// </summary>
public class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    protected StatusProvider StatusProvider { get; } = statusProvider;
}
