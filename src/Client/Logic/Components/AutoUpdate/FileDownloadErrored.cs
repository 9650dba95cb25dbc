/*
 * Callback signature that receives the exception from a failed download.
 */
using System;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadErrored(Exception exception);
