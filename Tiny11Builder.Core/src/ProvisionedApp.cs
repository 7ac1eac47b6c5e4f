namespace Tiny11Builder.Core;

/// <summary>One provisioned store app inside the offline image.</summary>
public sealed record ProvisionedApp(string DisplayName, string PackageName);
