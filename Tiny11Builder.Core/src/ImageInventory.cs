/*
 * Builds a sorted inventory of a mounted image by running four DISM queries in turn and adding the
 * entries the native reader returns. ParseIdentityStates turns the capability and package listings
 * into items by pairing each identity line with the State line that follows it. ValidateActions
 * takes such an inventory and rejects any action that names an entry not in it.
 */
namespace Tiny11Builder.Core;
using System.Text.RegularExpressions;

public static class ImageInventory
{
    public static async Task<IReadOnlyList<ImageInventoryItem>> ReadAsync(
        DismClient dism, IImageOperations native, string mount, CancellationToken token)
    {
        var items = new List<ImageInventoryItem>();
        // The last flag is false for an app that any cleanup catalog option matches and true
        // otherwise; every other kind is given true.
        foreach (var app in DismClient.ParseApps(await dism.RunAsync(token,
            $"/Image:{mount}", "/Get-ProvisionedAppxPackages").ConfigureAwait(false)))
            items.Add(new ImageInventoryItem(ImageItemKind.ProvisionedApp, app.PackageName,
                app.DisplayName, !CleanupCatalog.Options.Any(o => CleanupCatalog.MatchesApp(o, app))));
        foreach (var feature in DismClient.ParseFeatures(await dism.RunAsync(token,
            $"/Image:{mount}", "/Get-Features").ConfigureAwait(false)))
            items.Add(new ImageInventoryItem(ImageItemKind.Feature, feature.Key, feature.Value, true));
        items.AddRange(ParseIdentityStates(await dism.RunAsync(token,
            $"/Image:{mount}", "/Get-Capabilities").ConfigureAwait(false), "Capability Identity", ImageItemKind.Capability));
        items.AddRange(ParseIdentityStates(await dism.RunAsync(token,
            $"/Image:{mount}", "/Get-Packages").ConfigureAwait(false), "Package Identity", ImageItemKind.Package));
        items.AddRange(native.ReadNativeInventory(mount));
        // Sorts by kind, then by identity ignoring case, so entries from every source interleave
        // alphabetically within each kind.
        return items.OrderBy(i => i.Kind).ThenBy(i => i.Identity, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static IReadOnlyList<ImageInventoryItem> ParseIdentityStates(string text, string field, ImageItemKind kind)
    {
        var items = new List<ImageInventoryItem>();
        // Holds the latest identity still waiting for its State line. A second identity line
        // before any State replaces it, and a State line with no identity pending is skipped.
        string? identity = null;
        foreach (string raw in text.Split('\n'))
        {
            // The captured value drops surrounding spaces, tabs and the \r of CRLF output, so
            // "Package Identity : Example\r" yields "Example".
            var id = Regex.Match(raw, @"^[ \t]*" + Regex.Escape(field) + @"[ \t]*:[ \t]*(.+?)[ \t\r]*$");
            if (id.Success) identity = id.Groups[1].Value;
            var state = Regex.Match(raw, @"^[ \t]*State[ \t]*:[ \t]*(.+?)[ \t\r]*$");
            if (state.Success && identity != null)
            {
                items.Add(new ImageInventoryItem(kind, identity, state.Groups[1].Value, true));
                identity = null;
            }
        }
        return items;
    }

    public static void ValidateActions(IReadOnlyList<ExpertAction> actions, IReadOnlyList<ImageInventoryItem> items)
    {
        foreach (var action in actions)
            if (!items.Any(i => i.Kind == action.Kind && i.Identity.Equals(action.Identity, StringComparison.Ordinal)))
                throw new InvalidDataException(
                    $"The custom action is not in the selected image's current inventory: {action.Kind} / {action.Identity}");
    }
}
