/*
 * Exceptions for a controller that refuses this client's API version. The controller-specific one
 * adds the supported range from the 406 error body to the message, for example "… Supported API
 * versions: 3 to 5."
 */
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// Derives from the shared type, so code that catches the general exception also catches controller
/// failures.
/// </summary>
public class ApiVersionIncompatibleException(string message, Exception innerException)
    : Logic.Exceptions.ApiVersionIncompatibleException(message, innerException);

/// <summary>
/// The controller rejected this client's API version (HTTP 406).
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract apiError)
    : ApiVersionIncompatibleException(
        $"{message} Supported API versions: {apiError.MinimumVersion} to {apiError.MaximumVersion}.", innerException);
