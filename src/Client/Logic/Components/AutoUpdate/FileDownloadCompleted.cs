/*
 * Callback signature: file path, force flag, optional cached flag defaulting false.
 */
namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile=false);
