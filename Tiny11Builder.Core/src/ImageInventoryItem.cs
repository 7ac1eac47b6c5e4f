namespace Tiny11Builder.Core;

/// <summary>Describe an optional item found inside a Windows image.</summary>
public sealed record ImageInventoryItem(ImageItemKind Kind, string Identity, string Detail, bool Protected)
{
    /// <summary>
    /// Key ignores Detail and Protected, so two items with the same Kind and Identity share one
    /// key.
    /// </summary>
    public string Key => $"{Kind}:{Identity}";
}
