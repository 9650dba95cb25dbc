namespace Shared.Client.Logic.Components.Controller.Dto;

/// <summary>
/// A claims token and when the session received it.
/// </summary>
public record ClaimsTokenLifetime(string Token, DateTime Received)
{
    /// <summary>
    /// In the last fifth of the time from its receipt to its expiry.
    /// </summary>
    public bool IsNearExpiry(DateTime expires, DateTime now) => expires - now <= (expires - Received) / 5;
}
