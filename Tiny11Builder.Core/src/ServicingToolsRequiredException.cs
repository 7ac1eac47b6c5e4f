using System;

namespace Tiny11Builder.Core;

/// <summary>Thrown when the DISM that ships with Windows cannot service the Windows image, so newer servicing tools are required.</summary>
public sealed class ServicingToolsRequiredException : InvalidOperationException
{
    /// <summary>The page where the required servicing tools can be downloaded.</summary>
    public const string DownloadPage = "https://learn.microsoft.com/windows-hardware/get-started/adk-install";

    /// <summary>
    /// Pass the DISM failure that revealed the problem as inner so its details stay with this
    /// exception.
    /// </summary>
    public ServicingToolsRequiredException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
