namespace Shared.Base.Exceptions;

/// <summary>
/// A peer answered, but the operation did not succeed.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message)
    {
    }

    public OperationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The gateway knows no control-channel session of this client; a new login is needed.
/// </summary>
public class SessionNotFoundException() : Exception("The gateway has no session for this client.");
