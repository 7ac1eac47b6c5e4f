using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Tiny11Builder.Core;

[SupportedOSPlatform("windows")]
public static class ToolLocator
{
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>A full path to an existing file with exactly this name, reached without reparse points.</summary>
    public static void Validate(string path, string exeName)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            !Path.GetFileName(path).Equals(exeName, StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException($"Choose the full path of {exeName}.", path);
        PathSafety.RejectReparsePoints(path);
        if (!File.Exists(path)) throw new FileNotFoundException($"{exeName} was not found.", path);
    }

    public static void EnsureServicingVersion(string dismPath, WindowsImage image)
    {
        if (!SupportsServicing(dismPath, image))
            throw new ServicingToolsRequiredException($"DISM {FileVersion(dismPath)} ({dismPath}) is older than this Windows image (build {image.Version.Build}). Install current Windows ADK Deployment Tools, then reopen the app and retry.");
    }

    /// <summary>
    /// Compares DISM's file version with the image through the build number; the revision is not
    /// compared. An enablement-package release is serviced by the DISM of its base build: images of
    /// 22631 report a build that no DISM carries, their files being 22621, and likewise 26200 and 26100.
    /// </summary>
    public static bool SupportsServicing(string dismPath, WindowsImage image)
    {
        Version tool = FileVersion(dismPath), target = image.Version;
        int build = target.Build switch { 22631 => 22621, 26200 => 26100, var other => other };
        return new Version(tool.Major, tool.Minor, tool.Build) >= new Version(target.Major, target.Minor, build);
    }

    /// <summary>The ADK oscdimg for this machine's architecture, or "" when it is not installed.</summary>
    public static string FindOscdimg()
    {
        string path = Path.Combine(DeploymentTools, "Oscdimg", "oscdimg.exe");
        try { Validate(path, "oscdimg.exe"); return path; }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// The ADK DISM when it is installed, valid and newer than the system DISM, otherwise the system
    /// DISM; null when neither exists. An installed DISM that fails validation is reported with
    /// "Skipped installed DISM", which the app matches.
    /// </summary>
    public static string? FindDism(Action<string> diagnostic)
    {
        string system = Path.Combine(Environment.SystemDirectory, "dism.exe");
        string installed = Path.Combine(DeploymentTools, "DISM", "dism.exe");
        bool hasSystem = File.Exists(system);
        if (File.Exists(installed))
        {
            try
            {
                Validate(installed, "dism.exe");
                if (!hasSystem || FileVersion(installed) > FileVersion(system))
                {
                    diagnostic($"Using installed DISM {FileVersion(installed)}: {installed}");
                    return installed;
                }
                diagnostic($"Installed DISM {FileVersion(installed)} ({installed}) is not newer than the system DISM {FileVersion(system)}.");
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                diagnostic($"Skipped installed DISM ({installed}): {error.Message}");
            }
        }
        if (!hasSystem)
        {
            diagnostic("No DISM was found in the system folder or in Windows ADK Deployment Tools.");
            return null;
        }
        diagnostic($"Using system DISM {FileVersion(system)}: {system}");
        return system;
    }

    /// <summary>For example ...\Assessment and Deployment Kit\Deployment Tools\amd64 on an x64 machine.</summary>
    private static string DeploymentTools => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        @"Windows Kits\10\Assessment and Deployment Kit\Deployment Tools",
        RuntimeInformation.OSArchitecture switch { Architecture.Arm64 => "arm64", Architecture.X86 => "x86", _ => "amd64" });

    private static Version FileVersion(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }
}
