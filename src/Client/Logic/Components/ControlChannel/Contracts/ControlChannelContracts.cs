using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The params of the gateway's requests to the client; times are in seconds.
/// </summary>
public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<JsonElement> Gateways { get; set; } = [];
}

public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";
}

/// <summary>
/// An OTP, password or reason remedy: the claim it adds and the provider that checks it.
/// </summary>
public class RemedyContract : DisplayMessageContract
{
    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; } = "";

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; } = "";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// One remedy of a choice; its type is the method name of the same remedy on its own.
/// </summary>
public class RemedyActionContract : RemedyContract
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
}

/// <summary>
/// Remedies of which the user completes one.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("actions")]
    public List<RemedyActionContract> Actions { get; set; } = [];
}

public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}

public class TokenRevocationContract : TokenRenewalNotificationContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}

public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}

/// <summary>
/// An app a gateway offers, by its id in the update.
/// </summary>
public class AppContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

public class AppsContract
{
    public Dictionary<string, AppContract> Apps { get; set; } = [];
}

public class SendLogsContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = "";
}
