/*
 * Payload with one boolean read from JSON key keepCredentials; absent means false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }
}
