using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

[SupportedOSPlatform("windows")]
public static class ToolLocator
{
    public static bool IsAdministrator => throw new NotImplementedException();
    public static void Validate(string path, string exeName) => throw new NotImplementedException();
    public static void EnsureServicingVersion(string dismPath, WindowsImage image) => throw new NotImplementedException();
    public static bool SupportsServicing(string dismPath, WindowsImage image) => throw new NotImplementedException();
    public static string FindOscdimg() => throw new NotImplementedException();
    public static string? FindDism(Action<string> diagnostic) => throw new NotImplementedException();
}
