using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendCurrentStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();

/// <summary>
/// A sign-in link for the UI; a null instance sends it to the first UI only.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);

public delegate void WeblinkActivatedDelegate(string url);

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage? errorMessage);

/// <summary>
/// True when the selected profile was switched.
/// </summary>
public delegate bool RefreshSelectedProfileDelegate();
