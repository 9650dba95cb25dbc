/*
 * Parameterless void callback; invoking it passes no details to its handlers.
 */
namespace Shared.Client.Logic.Components.Sites;

public delegate void AllSitesUnavailable();
