/*
 * Removes Edge-related installed-program entries from the offline SOFTWARE hive of a mounted
 * image, once Edge files have already been deleted. It refuses to start while a Microsoft\Edge
 * folder remains under either Program Files root. Under both the native and WOW6432Node Uninstall
 * keys, each candidate entry is deleted only if its matching program folder is gone and its
 * DisplayName and Publisher match the expected identity. Entries that fail either check are logged
 * and kept. Each deletion is confirmed by listing the subkeys again.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

[SupportedOSPlatform("windows")]
internal static class EdgeRegistration
{
    internal static void RemoveAfterFiles(string mount, Action<string> log)
    {
        ImageOperations.RequireOwnedMount(mount);
        // This throws instead of logging, so no entry is touched while the main Edge folder is
        // still present.
        foreach (var root in new[] { "Program Files", "Program Files (x86)" })
            if (ImageFileAccess.Exists(Path.Combine(mount, root, @"Microsoft\Edge")))
                throw new InvalidDataException("Edge files remain in the offline image. Its installed-program entry was not removed.");

        // This is declared before the hive, so it is disposed after it: using declarations dispose
        // in reverse order.
        using var privileges = new ImageOperations.PrivilegeScope();
        using var software = OfflineRegistry.Load(Path.Combine(mount, @"Windows\System32\config\SOFTWARE"), writable: true);
        // Each tuple holds the uninstall key name, the folder under Microsoft whose presence
        // blocks removal, and the DisplayName values accepted for that key.
        var candidates = new (string UninstallKey, string Folder, string[] DisplayNames)[]
        {
            ("Microsoft Edge", "Edge", new[] { "Microsoft Edge" }),
            ("Microsoft Edge Update", "EdgeUpdate", new[] { "Microsoft Edge Update" }),
            ("Microsoft EdgeWebView", "EdgeWebView", new[] { "Microsoft Edge WebView", "Microsoft Edge WebView2 Runtime" }),
            ("Microsoft Edge WebView", "EdgeWebView", new[] { "Microsoft Edge WebView", "Microsoft Edge WebView2 Runtime" }),
            ("Microsoft Edge WebView2 Runtime", "EdgeWebView", new[] { "Microsoft Edge WebView2 Runtime" })
        };
        foreach (var parentName in new[]
        {
            @"Microsoft\Windows\CurrentVersion\Uninstall",
            @"WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        })
        {
            using var parent = software.Root.OpenSubKey(parentName);
            if (parent is null)
                continue;
            foreach (var candidate in candidates)
            {
                // The key name is compared case-insensitively, and a candidate with no key under
                // this parent is skipped without logging.
                if (!parent.GetSubKeyNames().Contains(candidate.UninstallKey, StringComparer.OrdinalIgnoreCase))
                    continue;

                var filesRemain = new[] { "Program Files", "Program Files (x86)" }.Any(root =>
                    ImageFileAccess.Exists(Path.Combine(mount, root, "Microsoft", candidate.Folder)));
                // WebView entries are also kept while the System32 copy of the WebView runtime
                // exists.
                if (candidate.Folder == "EdgeWebView")
                    filesRemain |= ImageFileAccess.Exists(Path.Combine(mount, @"Windows\System32\Microsoft-Edge-Webview"));
                if (filesRemain)
                {
                    log($"Retained offline uninstall entry because matching files remain: {parentName}\\{candidate.UninstallKey}");
                    continue;
                }

                // The null-forgiving operator holds because the key was just found among the
                // subkeys. The block closes this read handle before the key is deleted.
                using (var existing = parent.OpenSubKey(candidate.UninstallKey)!)
                {
                    // A missing or non-string DisplayName becomes null and matches no accepted
                    // name, so that entry is kept.
                    if (!candidate.DisplayNames.Contains(existing.GetValue("DisplayName") as string, StringComparer.OrdinalIgnoreCase)
                        || !string.Equals(existing.GetValue("Publisher") as string, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
                    {
                        log($"Retained offline uninstall entry with an unexpected identity: {parentName}\\{candidate.UninstallKey}");
                        continue;
                    }
                }

                // A separate writable handle is needed because the parent was opened read-only.
                using var target = OfflineRegistry.OpenWriteKey(software.Root, parentName);
                OfflineRegistry.DeleteKeyTree(target, candidate.UninstallKey);
                // The subkeys are listed again to prove the deletion. Throwing here stops the
                // remaining candidates.
                if (target.GetSubKeyNames().Contains(candidate.UninstallKey, StringComparer.OrdinalIgnoreCase))
                    throw new IOException($"The offline installed-program entry could not be removed: {candidate.UninstallKey}");
                log($"Removed offline Edge uninstall entry: {parentName}\\{candidate.UninstallKey}");
            }
        }
    }
}
