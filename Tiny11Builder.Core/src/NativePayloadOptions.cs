/*
 * Maps advanced cleanup ids to fixed image-relative paths, builds CleanupOption entries from that
 * table, and turns a selection into relative paths under a mounted image. Print-driver removal has
 * no fixed paths; its targets are found at resolve time by scanning the driver store.
 */
namespace Tiny11Builder.Core;

internal static class NativePayloadOptions
{
    private static readonly IReadOnlyDictionary<string, string[]> Paths = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["remove-wow64"] = [@"Windows\SysWOW64", @"Windows\SysArm32", @"Program Files (x86)\Common Files"],
        ["remove-desktop-netfx"] = [@"Windows\Microsoft.NET", @"Windows\assembly", @"Program Files\Reference Assemblies", @"Program Files (x86)\Reference Assemblies"],
        ["remove-ime-files"] = [@"Windows\IME", @"Windows\System32\IME", @"Windows\System32\InputMethod"],
        ["remove-speech-files"] = [@"Windows\Speech", @"Windows\Speech_OneCore", @"Windows\OCR"],
        ["remove-print-drivers"] = [],
        ["remove-extra-media"] = [@"Windows\Web", @"Windows\Media", @"Windows\Help", @"Windows\Cursors"]
    };

    /// <summary>
    /// Paths[id] throws for an id not in the table; Contains lets callers check first.
    /// </summary>
    public static CleanupOption Option(string id, string title, string description) => new(id, title, description, "Advanced / original builder", OptionKind.File, false, false, Paths[id]) { CustomOnly = true };
    public static bool Contains(string id) => Paths.ContainsKey(id);
    public static IReadOnlyList<string> Resolve(string mount, IReadOnlyList<string> selected)
    {
        // Unknown ids are skipped, and an id selected twice contributes its paths twice.
        var targets = selected.Where(Paths.ContainsKey).SelectMany(id => Paths[id]).ToList();
        if (selected.Contains("remove-print-drivers"))
        {
            var repository = Path.Combine(mount, @"Windows\System32\DriverStore\FileRepository");
            // Without a driver repository in the image, print-driver removal adds nothing.
            if (Directory.Exists(repository))
            {
                PathSafety.RejectReparsePoints(repository);
                foreach (var folder in Directory.EnumerateDirectories(repository))
                {
                    var name = Path.GetFileName(folder);
                    // Matching is a case-insensitive prefix test, so a folder named "PRNfoo"
                    // becomes "Windows\System32\DriverStore\FileRepository\PRNfoo".
                    if (new[] { "prn", "scan", "mfd" }.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) targets.Add(Path.GetRelativePath(mount, folder));
                }
            }
        }
        return targets;
    }
}
