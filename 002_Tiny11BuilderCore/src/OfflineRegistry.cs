using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Tiny11Builder.Core;

public sealed class OfflineRegistry : IOfflineRegistry
{
    public void Apply(string mountDirectory, BuildRecipe recipe, Action<string> log) => throw new NotImplementedException();
    public void ApplySetupBypass(string mountDirectory, Action<string> log) => throw new NotImplementedException();

    [SupportedOSPlatform("windows")]
    public static OfflineHive Load(string hiveFile, bool writable) => throw new NotImplementedException();
    [SupportedOSPlatform("windows")]
    public static RegistryKey OpenWriteKey(RegistryKey parent, string subPath) => throw new NotImplementedException();
    [SupportedOSPlatform("windows")]
    public static void DeleteKeyTree(RegistryKey parent, string name) => throw new NotImplementedException();
}

[SupportedOSPlatform("windows")]
public sealed class OfflineHive : IDisposable
{
    public RegistryKey Root => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
    internal static void RecoverJob(string jobDirectory) => throw new NotImplementedException();
}
