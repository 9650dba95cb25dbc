namespace Shared.Communication.Rpc.Fetcher.Factory;

public class AuthorizationHeader
{
    public string Authorization { get; init; } = "";
}

/// <summary>
/// Calls a REST API. Locations are "METHOD:/path?query"; error statuses throw the matching
/// Shared.Http.Exceptions type.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();

    void ResetConnection();

    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new();

    Task UploadAsync(string uri, string filePath, AuthorizationHeader header);
}
