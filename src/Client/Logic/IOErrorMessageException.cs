using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic;

/// <summary>
/// The controller could not be reached.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
