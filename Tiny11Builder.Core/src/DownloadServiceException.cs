/*
 * IOException for download-service failures that also carries a fallback download page.
 */
namespace Tiny11Builder.Core;

public sealed class DownloadServiceException(string message, Exception? inner = null) : IOException(message, inner)
{
    public string OfficialPage { get; init; } = OfficialImageDownloader.DownloadPage;
}
