using Shared.Client.App.Connection.LiveApps.Empower.View;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

// What the UI's requests carry, one contract per kind of request.

public class EmptyContract;

public class RespondGenericContract
{
    public string? Id { get; set; }
}

public class UserActionContract
{
    public string Id { get; set; } = "";
}

public class MessageOfTheDayContract
{
    public string Id { get; set; } = "";
}

public class AppTriggeredContract
{
    public string Id { get; set; } = "";
}

public class AppCancelledContract
{
    public string? Id { get; set; }
}

public class SetProfileContract
{
    public string Profile { get; set; } = "";
}

public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}

public class VerifyUserApprovalContract;

public class UrlContract
{
    public string Url { get; set; } = "";
    public bool AutoLogin { get; set; }
}

public class SetLocaleContract
{
    public string Locale { get; set; } = "";
}

public class LoginCredentialsContract
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract
{
    public Guid? LiveAppInstance { get; set; }
    public bool SwitchUser { get; set; }
}

public class LoginCertificateContract
{
    public string? Thumbprint { get; set; }
    public string? Pin { get; set; }
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    public string Pin { get; set; } = "";
}

public class RespondReasonContract
{
    public string Id { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class RespondCredentialsContract
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
}

public class RespondCertificatePinContract
{
    public string Id { get; set; } = "";
    public string Pin { get; set; } = "";
}

public class RespondMfaContract
{
    public string Id { get; set; } = "";
    public string Pin { get; set; } = "";
}

public class SetSystemInformationContract
{
    public string Locale { get; set; } = "";
    public string Os { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public BrowserInformation? Browser { get; set; }
    public string Host { get; set; } = "";
}
