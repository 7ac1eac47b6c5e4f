/*
 * Lets build tests run without Windows tools by keeping the image's state in memory and in the
 * work files. RunAsync strips the logging switches, records each DISM call in Calls, lets Hook
 * fail or cancel it, then either changes the mounted state or answers a query. Only changing calls
 * reach Events, alongside oscdimg and each host method, so a test can assert the whole build
 * order. Each Mount-Image resets the feature, capability, package and app lists, so every mount
 * starts from the same image.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Tiny11Builder.Core.Tests;

/// <summary>
/// The host side of a build: answers DISM and oscdimg the way the tools answer, writing the files they write, and stands in for
/// the host checks, the offline registry, the native image operations and the media source. Every call that changes the image is
/// recorded in order in Events; Hook may return an exit code for a DISM call, or cancel the build at it.
/// </summary>
internal sealed class FakeWindows(string dism, string oscdimg) : IProcessRunner, IMediaSourceFactory, IOfflineRegistry, IImageOperations, IBuildHost
{
    public List<string> Events { get; } = [];
    /// <summary>
    /// Filled before Hook runs, so it holds queries and failed calls as well.
    /// </summary>
    public List<string[]> Calls { get; } = [];
    public Func<string[], int>? Hook { get; set; }
    /// <summary>
    /// Maps each mount directory to the image file mounted there; a committing Unmount-Image writes
    /// into that file.
    /// </summary>
    public Dictionary<string, string> Mounts { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Each maps a name to the state DISM would print; the app list maps package name to display
    /// name and, unlike the others, matches case exactly.
    /// </summary>
    private Dictionary<string, string> features = [], capabilities = [], packages = [], apps = [];

    /// <summary>
    /// Writes a 208-byte header that starts with MSWIM and holds 208 at offset 8, the flags at 16
    /// and 1 at 44, then appends the body; Export-Image relies on that size to strip and rewrap the
    /// payload.
    /// </summary>
    public static byte[] Wim(uint flags, byte[] body)
    {
        var header = new byte[208];
        "MSWIM\0\0\0"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 208);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), flags);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(44), 1);
        return [.. header, .. body];
    }

    public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string>? output, CancellationToken token, bool finishOnCancellation = true)
    {
        token.ThrowIfCancellationRequested();
        if (executable == oscdimg) return Task.FromResult(WriteIso(arguments[^2], arguments[^1]));
        Assert.Equal(dism, executable);
        // Dropping the language, scratch and log switches keeps Calls and the verb the same
        // whatever logging the engine asks for.
        string[] args = arguments.Where(x => x != "/English" && !x.StartsWith("/ScratchDir:") && !x.StartsWith("/LogPath:") && !x.StartsWith("/LogLevel:")).ToArray();
        string verb = args.First(x => !x.StartsWith("/Image:"));
        Calls.Add(args);
        // A non-zero hook code returns Error: code without touching state or Events, as a failing
        // tool would.
        int code = Hook?.Invoke(args) ?? 0;
        // Checked again after the hook, so a hook that cancels the token stops the build at that
        // very call.
        token.ThrowIfCancellationRequested();
        if (code != 0) return Task.FromResult(new ProcessResult(code, $"Error: {code}"));
        if (!verb.StartsWith("/Get-")) Events.Add(verb);
        // Arg matches the name ignoring case and throws when it is missing, so every call reaching
        // a case that reads an argument must carry it; All matches case exactly.
        string Arg(string name) => args.First(x => x.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))[(name.Length + 1)..];
        IEnumerable<string> All(string name) => args.Where(x => x.StartsWith(name + ":")).Select(x => x[(name.Length + 1)..]);
        string List(string label, Dictionary<string, string> items) => string.Concat(items.Select(item => $"{label} : {item.Key}\nState : {item.Value}\n\n"));
        string text = "The operation completed successfully.";
        switch (verb)
        {
            case "/Get-WimInfo":
                // A committed image reports the revision that its integrated update raised.
                if (!File.Exists(Arg("/WimFile"))) return Task.FromResult(new ProcessResult(2, "Error: 2"));
                // The serviced marker a commit appends gives revision 2000, while an untouched
                // source gives 1742. Without /Index only the index list comes back.
                text = args.Any(x => x.StartsWith("/Index:")) ? "Name : Windows 11 Pro\nDescription : Windows 11 Pro\nSize : 16,123,456 bytes\nArchitecture : x64\n" +
                    "Version : 10.0.26100\nServicePack Build : " + (File.ReadAllText(Arg("/WimFile")).Contains("serviced") ? 2000 : 1742) + "\nEdition : Professional\nInstallation : Client\n" : "Index : 1\nName : Windows 11 Pro\n";
                break;
            case "/Export-Image":
                // Any other value gives flags 0; a call with no /Compress throws in Arg.
                uint flags = Arg("/Compress") switch { "max" => 0x40000u, "fast" => 0x20000u, "recovery" => 0x80000u, _ => 0u };
                // The source's first 208 bytes are dropped and the body rewrapped, so only the
                // flags record the export's compression.
                File.WriteAllBytes(Arg("/DestinationImageFile"), Wim(flags, File.ReadAllBytes(Arg("/SourceImageFile"))[208..]));
                break;
            case "/Mount-Image":
                Mounts[Arg("/MountDir")] = Arg("/ImageFile");
                features = new(StringComparer.OrdinalIgnoreCase) { ["Recall"] = "Enabled", ["WorkFolders-Client"] = "Enabled", ["NetFx3"] = "Disabled" };
                capabilities = new(StringComparer.OrdinalIgnoreCase) { ["Language.Handwriting~~~en-US~0.0.1.0"] = "Installed", ["Language.OCR~~~en-US~0.0.1.0"] = "Not Present" };
                packages = new(StringComparer.OrdinalIgnoreCase) { ["Package_for_RollupFix~31bf3856ad364e35~amd64~~26100.1742.1.10"] = "Installed" };
                apps = new(StringComparer.Ordinal) { ["Microsoft.BingNews_4.1.0.0_neutral_~_8wekyb3d8bbwe"] = "Microsoft.BingNews", ["Microsoft.WindowsCalculator_11.0.0.0_neutral_~_8wekyb3d8bbwe"] = "Microsoft.WindowsCalculator" };
                break;
            case "/Unmount-Image":
                // Commit marks the mounted file so a later WimInfo reads the raised revision; a
                // directory never mounted throws here, and Discard only forgets the mount.
                if (args.Contains("/Commit")) File.AppendAllText(Mounts[Arg("/MountDir")], "serviced");
                Mounts.Remove(Arg("/MountDir"));
                break;
            case "/Get-MountedWimInfo": text = string.Concat(Mounts.Select(mount => $"Mount Dir : {mount.Key}\nImage File : {mount.Value}\nImage Index : 1\n")); break;
            case "/Get-ProvisionedAppxPackages": text = string.Concat(apps.Select(app => $"DisplayName : {app.Value}\nPackageName : {app.Key}\n\n")); break;
            case "/Get-Features": text = List("Feature Name", features); break;
            case "/Get-Capabilities": text = List("Capability Identity", capabilities); break;
            case "/Get-Packages": text = List("Package Identity", packages); break;
            // The identity comes from the file name, so windows11-kb1.msu becomes
            // Package_for_windows11-kb1.
            case "/Add-Package": packages["Package_for_" + Path.GetFileNameWithoutExtension(Arg("/PackagePath"))] = "Installed"; break;
            // Removing an app the image does not list fails the test.
            case "/Remove-ProvisionedAppxPackage": Assert.True(apps.Remove(Arg("/PackageName"))); break;
            case "/Disable-Feature": foreach (string name in All("/FeatureName")) features[name] = args.Contains("/Remove") ? "Disabled with Payload Removed" : "Disabled"; break;
            case "/Remove-Capability": foreach (string name in All("/CapabilityName")) capabilities[name] = "Not Present"; break;
            case "/Enable-Feature": features[Arg("/FeatureName")] = "Enabled"; break;
            case "/Cleanup-Image": break;
            // A verb not handled here throws, so a new DISM call in the engine needs a case before
            // the tests pass.
            default: throw new InvalidOperationException("Unexpected DISM call: " + string.Join(' ', args));
        }
        foreach (string line in text.Split('\n')) output?.Invoke(line);
        return Task.FromResult(new ProcessResult(0, text));
    }

    /// <summary>An ISO 9660 volume descriptor followed by the name and SHA-256 of every staged file.</summary>
    private ProcessResult WriteIso(string staging, string iso)
    {
        Events.Add("oscdimg");
        var content = new StringBuilder();
        // Files are ordered by name, so the ISO bytes depend only on staged names and contents,
        // which lets a resumed build match a fresh one.
        foreach (string file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            content.Append(Path.GetRelativePath(staging, file)).Append(' ').AppendLine(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))));
        // 32768 zero bytes, then one 2048-byte sector of 1, CD001 and 2042 zeros, then the
        // listing.
        byte[] body = [.. new byte[32768], 1, .. "CD001"u8, .. new byte[2042], .. Encoding.UTF8.GetBytes(content.ToString())];
        // Pads to whole 2048-byte sectors: a 34916-byte body leaves remainder 100 and gets 1948
        // zero bytes, and an exact multiple gets none.
        File.WriteAllBytes(iso, [.. body, .. new byte[(2048 - body.Length % 2048) % 2048]]);
        return new(0, "Done.");
    }

    public IMediaSource Open(string path) => new FolderMedia(path);
    public void ValidateTools(BuildRecipe recipe) { }
    public void ValidateImage(BuildRecipe recipe, WindowsImage image) => image.Validate();
    public void Apply(string mountDirectory, BuildRecipe recipe, Action<string> log) => Events.Add("registry");
    public void ApplySetupBypass(string mountDirectory, Action<string> log) => Events.Add("setup-bypass");
    /// <summary>
    /// Always one protected service, DiagTrack, so inventory tests can find an item that came only
    /// from the native read.
    /// </summary>
    public IReadOnlyList<ImageInventoryItem> ReadNativeInventory(string mount) => [new(ImageItemKind.Service, "DiagTrack", "Start=2", true)];
    public void ApplyNativeActions(string mount, IReadOnlyList<ExpertAction> actions, Action<string> log, bool turboMode = false) =>
        Events.Add("native:" + string.Join(',', actions.Select(action => action.Identity)));
    /// <summary>
    /// Only options ending in -files are recorded, so Events shows which file removals reached the
    /// host.
    /// </summary>
    public void RemoveOriginalFiles(string mount, string architecture, IReadOnlyList<string> options, Action<string> log, bool turboMode = false) =>
        Events.Add("files:" + string.Join(',', options.Where(option => option.EndsWith("-files"))));
    public void TrimCore(string mount, string architecture, Action<string> log, CancellationToken token, bool turboMode = false) => Events.Add("trim");
    public IReadOnlyList<ImageCleanupResult> CleanRedundantData(string mount, Action<string> log, CancellationToken token)
    {
        Events.Add("redundant");
        return [new("Logs", 3, 4096)];
    }
}
