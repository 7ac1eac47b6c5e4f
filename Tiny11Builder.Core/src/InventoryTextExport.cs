namespace Tiny11Builder.Core;

/// <summary>The plain-text list that "Export inventory" saves.</summary>
public static class InventoryTextExport
{
    /// <summary>One tab-separated line per item: kind, identity, detail, and protected or removable.</summary>
    public static string Create(ImageInventoryItem[] items) => string.Concat(items.Select(item =>
        $"{item.Kind}\t{Flat(item.Identity)}\t{Flat(item.Detail)}\t{(item.Protected ? "protected" : "removable")}\r\n"));

    // Line breaks and tabs inside a value would split its line or columns.
    private static string Flat(string value) => value.ReplaceLineEndings(" ").Replace('\t', ' ');
}
