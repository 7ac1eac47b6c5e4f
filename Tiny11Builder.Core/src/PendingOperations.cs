/*
 * Checks a mounted Windows image for unfinished servicing work and supplies the message shown when
 * a build must stop because of it. ScanAsync first looks for WinSxS marker files and returns as
 * soon as any exists. Otherwise it runs DISM twice, once for packages and once for features. Each
 * listing is parsed by Read, and only entries whose state ends in "pending" are kept.
 */
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

/// <summary>
/// Pending holds readable reasons. Packages and Features count every parsed entry, pending or not,
/// and are 0 when a marker file ended the scan.
/// </summary>
internal sealed record PendingScan(IReadOnlyList<string> Pending, int Packages, int Features);

internal static class PendingOperations
{
    private static readonly string[] MarkerFiles =
    {
        @"Windows\WinSxS\pending.xml",
        @"Windows\WinSxS\reboot.xml",
    };

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static async Task<PendingScan> ScanAsync(DismClient dism, string mount, CancellationToken token)
    {
        var markers = MarkerFiles
            .Where(file => ImageFileAccess.Exists(Path.Combine(mount, file)))
            .Select(file => file + " exists")
            .ToArray();
        // A marker file settles the answer by itself, so DISM is not run.
        if (markers.Length > 0) return new(markers, 0, 0);

        var packages = Read(await dism.RunAsync(token, $"/Image:{mount}", "/Get-Packages").ConfigureAwait(false), "Package Identity", ImageItemKind.Package);
        var features = Read(
            await dism.RunAsync(token, $"/Image:{mount}", "/Get-Features").ConfigureAwait(false),
            "Feature Name",
            ImageItemKind.Feature);
        return new(packages.Concat(features)
            .Where(item => IsPending(item.Detail))
            .Select(item => $"{(item.Kind == ImageItemKind.Package ? "package" : "feature")} {item.Identity}: {item.Detail}")
            .ToArray(), packages.Count, features.Count);
    }

    /// <summary>
    /// Runs of whitespace collapse and the ends are trimmed before the suffix test. "Install
    /// Pending " matches, case ignored; "Installed" does not.
    /// </summary>
    public static bool IsPending(string state) =>
        Regex.Replace(state, @"\s+", " ").Trim().EndsWith("pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the opening sentence depends on the flavor; the advice that follows is shared.
    /// </summary>
    public static string Refusal(BuildRecipe recipe) =>
        (recipe.Flavor == BuildFlavor.Core
            ? "Core stopped before trimming any component: the image has pending operations, and Core " +
              "would delete the files needed to finish them at first boot. "
            : "Component payloads were not removed: the image has pending operations, and removing " +
              "payloads would delete the files needed to finish them at first boot. ") +
        "Build without .NET 3.5, or build a serviceable Tiny11, which keeps those files. Pending " +
        "actions are never reverted.";

    private static IReadOnlyList<ImageInventoryItem> Read(string output, string field, ImageItemKind kind)
    {
        // Every labelled line that carries a value must come back as a parsed item. A listing
        // that parses empty or to a different count fails loudly instead of reading as
        // nothing pending.
        var labelled = Regex.Matches(
            output,
            @"(?m)^[ \t]*" + Regex.Escape(field) + @"[ \t]*:[ \t]*\S").Count;
        var items = ImageInventory.ParseIdentityStates(output, field, kind);
        // For example, 5 labelled lines that parse to 4 items throw here rather than return a
        // partial list.
        if (items.Count == 0 || items.Count != labelled)
            throw new InvalidDataException(
                $"DISM returned an unreadable {(kind == ImageItemKind.Package ? "package" : "feature")} " +
                "listing, so pending operations cannot be ruled out.");
        return items;
    }
}
