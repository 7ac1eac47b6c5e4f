namespace Tiny11Builder.Core;

/// <summary>Describe a Windows image inside an install file.</summary>
public sealed record WindowsImage(int Index, string Name, string Description, string Architecture, Version Version, string Edition, string Installation, long Size)
{
    /// <summary>
    /// Version 10.0.22631.2861 gives "build 22631.2861"; major and minor are left out.
    /// </summary>
    public string Summary => $"{Name}  |  {Architecture}  |  build {Version.Build}.{Version.Revision}";

    /// <summary>
    /// True when the installation is the client (non-Server) line, build 22621 (Windows 11 22H2) or newer, in x64 or ARM64.
    /// </summary>
    public bool IsSupported => Index > 0 && Size > 0 && Version.Major is 10 && Version.Build >= 22621 && Installation.Equals("Client", StringComparison.OrdinalIgnoreCase) && Architecture is "x64" or "arm64";

    /// <summary>
    /// Stop image-changing work when WIM metadata is not a complete client image.
    /// </summary>
    public void Validate()
    {
        // Checked first so that Server images get this specific message instead of the general one
        // below.
        if (!Installation.Equals("Client", StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Tiny11 Builder supports Windows 11 client images only. Windows Server images are not supported."); }
        // This also rejects a zero index or size, and any architecture other than exactly "x64" or
        // "arm64".
        if (!IsSupported) { throw new InvalidDataException("Choose a Windows 11 client image, build 22621 (22H2) or newer, in x64 or ARM64 format."); }
    }
}
