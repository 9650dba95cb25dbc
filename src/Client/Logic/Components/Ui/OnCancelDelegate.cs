/*
 * Parameterless void callback signature; nothing is passed to its handlers.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void OnCancelDelegate();
