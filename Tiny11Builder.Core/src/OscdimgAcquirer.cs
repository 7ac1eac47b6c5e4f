/*
 * Provides a path to oscdimg.exe, preferring a copy already installed and otherwise downloading
 * adksetup.exe to install only the Deployment Tools feature under <tools>\adk. The download
 * follows redirects by hand and accepts only https hosts under microsoft.com. The installer passes
 * the validate check before it runs, and oscdimg.exe passes it before it is returned. The internal
 * constructor lets the process runner and the validation step be swapped.
 */
using System.Runtime.InteropServices;

namespace Tiny11Builder.Core;

/// <summary>Finds the installed oscdimg.exe, or installs Microsoft's ADK Deployment Tools into the tools folder.</summary>
public sealed class OscdimgAcquirer
{
    // Windows ADK 10.1.28000.1 (November 2025); the link redirects to adksetup.exe on download.microsoft.com.
    internal const string AdkSetup = "https://go.microsoft.com/fwlink/?linkid=2337875";
    private readonly HttpClient client;
    private readonly IProcessRunner runner;
    private readonly Action<string, string> validate;

    /// <summary>
    /// The public path uses a real process runner and the Windows-only Validate below.
    /// </summary>
    public OscdimgAcquirer(HttpClient client) : this(client, new ProcessRunner(), Validate) { }

    internal OscdimgAcquirer(HttpClient client, IProcessRunner runner, Action<string, string> validate)
    {
        this.client = client;
        this.runner = runner;
        this.validate = validate;
    }

    public async Task<string> EnsureAsync(string toolsDirectory, IProgress<string> status, CancellationToken token)
    {
        // Only Windows looks for a system-wide copy. An empty or missing result falls through to
        // the tools folder.
        if (OperatingSystem.IsWindows() && ToolLocator.FindOscdimg() is { Length: > 0 } installed) return installed;
        toolsDirectory = PathSafety.Full(toolsDirectory);
        // The reparse-point check comes before anything is created or written under this folder.
        PathSafety.RejectReparsePoints(toolsDirectory);
        var kit = Path.Combine(toolsDirectory, "adk");
        // The result names the ADK's per-architecture folder; x64 and every other architecture map
        // to amd64.
        var architecture = RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "arm64", Architecture.X86 => "x86", _ => "amd64"
        };
        // This is where the installer puts oscdimg when given /installpath kit.
        var oscdimg = Path.Combine(kit, "Assessment and Deployment Kit", "Deployment Tools", architecture, "Oscdimg", "oscdimg.exe");
        // A kit installed here by an earlier run is reused.
        if (!File.Exists(oscdimg))
        {
            Directory.CreateDirectory(toolsDirectory);
            var setup = Path.Combine(toolsDirectory, "adksetup.exe");
            var log = Path.Combine(toolsDirectory, "adksetup.log");
            status.Report("Downloading the Windows ADK installer from Microsoft…");
            // The whole installer is held in memory and then written, replacing any adksetup.exe
            // left there earlier.
            await File.WriteAllBytesAsync(setup, await DownloadAsync(status, token).ConfigureAwait(false), token).ConfigureAwait(false);
            // The installer runs only once it is checked like any tool: a full path to adksetup.exe without reparse points.
            validate(setup, "adksetup.exe");
            status.Report("Installing the Windows ADK Deployment Tools (oscdimg)…");
            // This is a silent install of only the DeploymentTools feature, and the installer's
            // log goes next to it for the error message below.
            var result = await runner.RunAsync(setup, ["/quiet", "/norestart", "/ceip", "off",
                "/features", "OptionId.DeploymentTools", "/installpath", kit, "/log", log], null, token).ConfigureAwait(false);
            // Exit code 3010 is the Windows "success, restart required" code, which /norestart
            // leaves pending. Even on success, the expected oscdimg.exe must be present.
            if (result.ExitCode is not (0 or 3010) || !File.Exists(oscdimg))
                throw new IOException($"The Windows ADK Deployment Tools could not be installed (exit {result.ExitCode}). See {log}.");
        }
        // This check also covers a kit reused from an earlier run.
        validate(oscdimg, "oscdimg.exe");
        return oscdimg;
    }

    private async Task<byte[]> DownloadAsync(IProgress<string> status, CancellationToken token)
    {
        var transport = new OfficialTransport(status, null, ServicingToolsRequiredException.DownloadPage);
        var uri = new Uri(AdkSetup);
        // At most six requests are made, so five redirects are followed.
        for (var redirects = 0; redirects < 6; redirects++)
        {
            // `current` is copied so the attempt lambda keeps this hop's URI while `uri` moves on.
            var current = uri;
            var (body, next) = await transport.RunAsync(current, async (tls12, attemptToken) =>
            {
                using var request = OfficialTransport.Request(current, tls12);
                using var response = await client.SendAsync(request, attemptToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return ((byte[]?)await response.Content.ReadAsByteArrayAsync(attemptToken).ConfigureAwait(false), (Uri?)null);
                // A relative Location is resolved against the URI that sent it.
                if ((int)response.StatusCode is 301 or 302 or 307 or 308 && response.Headers.Location is { } location)
                    return (null, location.IsAbsoluteUri ? location : new Uri(current, location));
                throw OfficialTransport.StatusError(response);
            }, token).ConfigureAwait(false);
            // A null body means this hop was a redirect, and `next` is then set.
            if (body is not null) return body;
            // Every hop is checked. download.microsoft.com passes, while a bare microsoft.com host
            // or an http link does not. IdnHost compares the ASCII form of the host.
            if (next!.Scheme != "https" || !next.IdnHost.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase))
                throw transport.Unavailable("The Windows ADK link led away from Microsoft's servers.");
            uri = next;
        }
        throw transport.Unavailable("Too many redirects while downloading the Windows ADK installer.");
    }

    private static void Validate(string path, string exeName)
    {
        // The default check refuses to run anywhere but Windows before it defers to ToolLocator.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Windows ADK and oscdimg run only on Windows.");
        ToolLocator.Validate(path, exeName);
    }
}
