/*
 * Callback signature carrying a URI, a source string and a success flag.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
