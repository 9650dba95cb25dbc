/*
 * Parameterless void callback signature; its handlers get no arguments at all.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void AutoLoginCancelledDelegate();
