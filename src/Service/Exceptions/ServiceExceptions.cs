namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider cannot sign in the way asked for.
/// </summary>
public class ProviderNotSupportedException(string message) : Exception(message);

/// <summary>
/// On-boarding with a second factor cannot be done the way asked for.
/// </summary>
public class OnboardingProviderNotSupportedException(string message) : Exception(message);
