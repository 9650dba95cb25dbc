/*
 * Downloads a client update package and hands it to the device installer.
 * TriggerVersionUpdateAsync remembers the last URL, so calling again with the same URL neither
 * downloads nor raises events and only reports whether a package is ready. A new URL clears the
 * package, raises Downloading, fetches the file with the stored CA certificate of the URL's host,
 * writes it into the download folder, then raises Complete or Error. Every raised state carries
 * StartUpdating, so a UI can start the install later, as StartUpdatingAsync also does.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The client update the controller offers.
/// </summary>
public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    bool HasPendingVersionUpdate();

    Task<(bool Succeeded, ErrorMessage? Error)> StartUpdatingAsync();

    Task<bool> TriggerVersionUpdateAsync(string url, bool force);
}

/// <summary>
/// Downloads the update package from the controller (trusting the controller's stored CA) into a
/// folder and has the installer start it, when the user accepts it or at once when it is forced.
/// </summary>
public class VersionUpdateLogic(ISecureStorage secureStorage, IUpdateInstaller installer, string downloadFolder, int timeout)
    : IVersionUpdateLogic
{
    /// <summary>
    /// Kept even when its download failed, so that URL is not retried until a different one
    /// arrives.
    /// </summary>
    private string? _link;
    /// <summary>
    /// Full path of the downloaded package; null while none is ready, which makes StartUpdating
    /// fail.
    /// </summary>
    private string? _package;

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate() => _package != null;

    public Task<(bool Succeeded, ErrorMessage? Error)> StartUpdatingAsync() =>
        Task.FromResult((StartUpdating(out var error), (ErrorMessage?)error));

    public async Task<bool> TriggerVersionUpdateAsync(string url, bool force)
    {
        if (url == _link)
        {
            // True only when the earlier download of this same URL succeeded.
            return _package != null;
        }

        _link = url;
        _package = null;
        await RaiseAsync(UpdateClientState.Downloading).ConfigureAwait(false);
        try
        {
            var uri = new Uri(url);
            using var fetcher = new RestFetcher(new Uri(uri.GetLeftPart(UriPartial.Authority)),
                secureStorage.FetchCaCertificate(uri.Host, false), () => null, timeout, Controller.ControllerCoreApi.ApiVersion);
            var file = fetcher.Fetch<ClientUpdateFileContract, object?>($"GET:{uri.PathAndQuery}", null, null, 0);
            // GetFileName keeps only the last segment of the served name, so "../x/pkg.bin" lands
            // as "pkg.bin" in the folder, which CreateDirectory makes when missing.
            var path = Path.Combine(Directory.CreateDirectory(downloadFolder).FullName, Path.GetFileName(file.Name));
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(file.Content)).ConfigureAwait(false);
            _package = path;
            Log.Info($"Client update downloaded to '{path}'.");
        }
        catch (Exception e) when (e is IOException or HttpException or FormatException or UriFormatException)
        {
            Log.Warn($"Client update download from '{url}' failed: {e.Message}");
            await RaiseAsync(UpdateClientState.Error).ConfigureAwait(false);
            return false;
        }

        await RaiseAsync(UpdateClientState.Complete).ConfigureAwait(false);
        // Unforced, the result is true once downloaded; forced, it is whether the installer
        // started.
        return !force || StartUpdating(out _);
    }

    private Task RaiseAsync(UpdateClientState state) =>
        AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult(state, StartUpdating, _link ?? ""));

    private bool StartUpdating(out ErrorMessage errorMessage)
    {
        // On success the out value stays null despite its type, and StartUpdatingAsync passes it
        // on as a null error.
        errorMessage = null!;
        if (_package == null)
        {
            errorMessage = new ErrorMessage(Resources.DisplayMessages.InternalError);
            return false;
        }

        Log.Info($"Starting the client update '{_package}'.");
        if (installer.Install(_package, out var error))
        {
            return true;
        }

        // Uses the installer's reason, or the generic internal error when it gives none.
        errorMessage = new ErrorMessage(error ?? Resources.DisplayMessages.InternalError);
        return false;
    }
}

/// <summary>
/// An update package as the controller serves it.
/// </summary>
public class ClientUpdateFileContract
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Base64 of the package bytes, decoded before writing.
    /// </summary>
    public string Content { get; set; } = "";
}
