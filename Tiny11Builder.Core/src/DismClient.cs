/*
 * Builds DISM command lines, sends them through IProcessRunner, and parses DISM's text output with
 * regular expressions. Every command goes through RunAsync, which adds shared switches and throws
 * on any exit code other than 0 or 3010. Image queries list the indexes first, then read each
 * image's metadata with its own call. Feature and capability removal each run one batched command,
 * then re-read the image inventory and classify every requested name; the method throws if any
 * name is not accepted. The optimized-mount flag is mutable instance state: it affects later mount
 * commands until DisableOptimizedMount clears it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

/// <summary>A single verified feature removal request.</summary>
public sealed record FeatureRemovalResult(string FeatureName, RemovalProof Proof, string Detail);

/// <summary>DISM's distinct state for a feature; callers must not collapse this into capability truth.</summary>
public enum FeatureRemovalState
{
    /// <summary>
    /// Assigned to any normalized state that starts with "enable", so "Enable Pending" also lands
    /// here.
    /// </summary>
    Enabled,
    /// <summary>
    /// Assigned only for the exact normalized text "disable pending".
    /// </summary>
    DisablePending,
    /// <summary>
    /// A "disabled…" state that also contains "payload removed", such as "Disabled with Payload
    /// Removed".
    /// </summary>
    PayloadRemoved,
    /// <summary>
    /// Any other "disabled…" state, such as plain "Disabled", where the payload still exists in the
    /// image.
    /// </summary>
    DisabledPayloadRetained,
    /// <summary>
    /// Used for an empty or missing state, and for text that matches none of the patterns above.
    /// </summary>
    Unknown
}

/// <summary>Thin command constructor/parser. Process transport stays in IProcessRunner.</summary>
public sealed class DismClient(string executable, IProcessRunner runner, Action<string>? output = null, DismExecutionSettings? settings = null)
{
    /// <summary>
    /// Passed unchanged to the runner as the program to start for every command.
    /// </summary>
    public string Executable { get; } = executable;

    private readonly IProcessRunner runner = runner;
    private readonly Action<string>? output = output;
    private readonly DismExecutionSettings? settings = settings;
    /// <summary>
    /// Starts from the settings and is false when no settings are given. It only changes commands
    /// whose arguments include "/Mount-Image".
    /// </summary>
    private bool optimizedMount = settings?.OptimizedMount ?? false;

    /// <summary>Clear the compatibility-only mount flag after a completed optimized attempt.</summary>
    public void DisableOptimizedMount() => optimizedMount = false;

    public async Task<string> RunAsync(CancellationToken token, params string[] arguments)
    {
        // DISM's /English switch keeps its output in English, which the label-based regexes in the
        // parsers below depend on.
        var all = new List<string> { "/English" };
        if (settings is not null)
        {
            // With settings, every command gets the same scratch directory, log path and log
            // level, placed before the caller's own arguments.
            all.Add("/ScratchDir:" + settings.ScratchDirectory);
            all.Add("/LogPath:" + settings.LogPath);
            all.Add("/LogLevel:2");
        }
        all.AddRange(arguments);
        // /Optimize is added last, and only when "/Mount-Image" is a separate argument (any letter
        // case) while the flag is still set.
        if (optimizedMount && arguments.Contains("/Mount-Image", StringComparer.OrdinalIgnoreCase)) all.Add("/Optimize");
        var result = await runner.RunAsync(Executable, all, output, token).ConfigureAwait(false);
        // 3010 is the Windows success-with-reboot-required code, so it counts as success. Any
        // other code throws and carries the exit code and the full output.
        if (result.ExitCode is not 0 and not 3010) throw new DismCommandException($"DISM failed with exit code {result.ExitCode}.", result.ExitCode, result.Output);
        return result.Output;
    }

    /// <summary>
    /// Read every image index listed in the file, then the metadata of each image.
    /// </summary>
    public async Task<IReadOnlyList<WindowsImage>> GetImagesAsync(string imageFile, CancellationToken token)
    {
        var list = await RunAsync(token, "/Get-WimInfo", "/WimFile:" + imageFile).ConfigureAwait(false);
        // Collects each line that consists of "Index : <digits>". Lines with any other text after
        // the number are skipped.
        var indexes = Regex.Matches(list, @"(?m)^\s*Index\s*:\s*(\d+)\s*$")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        // An empty index list is an error, not an empty result.
        if (indexes.Length == 0) throw new InvalidDataException("DISM returned no image indexes.");
        var images = new List<WindowsImage>();
        // Indexes are read one at a time, in listing order, with one DISM call per index.
        foreach (var index in indexes) images.Add(await GetImageAsync(imageFile, index, token).ConfigureAwait(false));
        return images;
    }

    public async Task<WindowsImage> GetImageAsync(string imageFile, int index, CancellationToken token)
    {
        // DISM image indexes start at 1, so 0 or a negative index is rejected before any command
        // runs.
        if (index < 1) throw new ArgumentOutOfRangeException(nameof(index));
        var info = await RunAsync(token, "/Get-WimInfo", "/WimFile:" + imageFile, $"/Index:{index}").ConfigureAwait(false);
        return ParseImage(index, info);
    }

    /// <summary>
    /// Same command and check as below; a caller using this method gets only DISM's raw output and
    /// not the per-feature verification.
    /// </summary>
    public async Task<string> DisableFeaturesAsync(string mount, IReadOnlyList<string> featureNames, CancellationToken token)
        => (await DisableFeaturesWithStatesAsync(mount, featureNames, token).ConfigureAwait(false)).Output;

    /// <summary>One bounded feature command followed by a fresh inventory read.</summary>
    public async Task<FeatureBatchResult> DisableFeaturesWithStatesAsync(string mount, IReadOnlyList<string> featureNames, CancellationToken token)
    {
        // An empty list is rejected before DISM runs. Unlike the capability path, names are not
        // trimmed, cleared of blanks or deduplicated.
        if (featureNames.Count == 0) throw new ArgumentException("At least one feature is required.", nameof(featureNames));
        var arguments = new List<string> { "/Image:" + mount, "/Disable-Feature" };
        // All features go into a single command, each with its own /FeatureName switch.
        arguments.AddRange(featureNames.Select(name => "/FeatureName:" + name));
        // /Remove also deletes the payload, so the state should read "Disabled with Payload Removed".
        arguments.Add("/Remove");
        arguments.Add("/NoRestart");
        var output = await RunAsync(token, arguments.ToArray()).ConfigureAwait(false);
        // The inventory is read after the command, and ParseFeatures throws if it finds no
        // features at all.
        var features = ParseFeatures(await RunAsync(token, "/Image:" + mount, "/Get-Features").ConfigureAwait(false));
        var verification = featureNames.Select(name =>
        {
            // A requested name absent from the inventory leaves state null, which
            // ClassifyFeatureState maps to Unknown.
            features.TryGetValue(name, out var state);
            return new FeatureRemovalVerification(name, state, ClassifyFeatureState(state));
        }).ToArray();
        // Failures are collected across the whole batch so the exception names every rejected
        // feature. DISM has already run by this point, so the throw reports the image state; it
        // does not undo anything.
        var failures = verification.Where(item => !item.Accepted).ToArray();
        if (failures.Length > 0) throw new InvalidDataException(
            "Feature batch did not disable every requested feature: "
            + string.Join("; ", failures.Select(item => item.Name + " => " + item.Describe())) + ".");
        return new FeatureBatchResult(output, verification);
    }

    /// <summary>
    /// Execute one unattended, no-restart removal transaction for many exact identities.
    /// The trusted effect comes from a second verification read: every requested name
    /// after a successful DISM call must be absent, or its removal deferred ("Uninstall Pending")
    /// until first boot. Any other state throws.
    /// </summary>
    public async Task<BatchRemovalResult> RemoveCapabilitiesAsync(string mount, IReadOnlyList<string> capabilityNames, CancellationToken token)
    {
        // Blank names are dropped and duplicates are removed case-insensitively, keeping the first
        // spelling. For example, ["Language.OCR", "language.ocr", " "] becomes one name.
        string[] names = capabilityNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (names.Length == 0) throw new ArgumentException("At least one capability is required.", nameof(capabilityNames));
        var arguments = new List<string> { "/Image:" + mount, "/Remove-Capability" };
        arguments.AddRange(names.Select(name => "/CapabilityName:" + name));
        arguments.Add("/NoRestart");
        var output = await RunAsync(token, arguments.ToArray()).ConfigureAwait(false);
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A capability identity reported twice (ignoring case) throws instead of letting one state
        // silently win.
        foreach (var item in ImageInventory.ParseIdentityStates(
                     await RunAsync(token, "/Image:" + mount, "/Get-Capabilities").ConfigureAwait(false), "Capability Identity", ImageItemKind.Capability))
            if (!states.TryAdd(item.Identity, item.Detail)) throw new InvalidDataException("DISM returned duplicate capability states for " + item.Identity + ".");
        var verification = names.Select(name =>
        {
            // A name missing from the inventory yields null, and ClassifyCapabilityState maps that
            // to Unknown.
            states.TryGetValue(name, out var state);
            return new RemovalVerification(name, state, ClassifyCapabilityState(state));
        }).ToArray();
        var failures = verification.Where(item => !item.Accepted).ToArray();
        // As with features, every unaccepted name appears in one message, after DISM has already
        // run.
        if (failures.Length > 0) throw new InvalidDataException(
            "Capability batch did not prove removal: " + string.Join("; ", failures.Select(item => item.Name + " => " + item.Describe())) + ".");
        return new BatchRemovalResult(output, verification);
    }

    /// <summary>Classify only DISM's documented capability state vocabulary.</summary>
    public static RemovalProof ClassifyCapabilityState(string? state)
    {
        // Runs of whitespace collapse to one space and the text is lowercased, so "Uninstall
        // Pending" becomes "uninstall pending" and maps to Pending. Any text ending in "pending"
        // matches, whether it is an install or an uninstall. Empty or null input maps to Unknown.
        var normalized = Regex.Replace(state ?? string.Empty, @"\s+", " ").Trim().ToLowerInvariant();
        return normalized switch
        {
            "not present" => RemovalProof.Absent,
            "installed" or "staged" or "superseded" or "partially installed" => RemovalProof.Present,
            _ when normalized.EndsWith("pending", StringComparison.Ordinal) => RemovalProof.Pending,
            _ => RemovalProof.Unknown
        };
    }

    /// <summary>Classify optional-feature states without treating a retained payload as removal.</summary>
    public static FeatureRemovalState ClassifyFeatureState(string? state)
    {
        // Uses the same whitespace and case normalization as the capability classifier.
        var normalized = Regex.Replace(state ?? string.Empty, @"\s+", " ").Trim().ToLowerInvariant();
        if (normalized.Length == 0) return FeatureRemovalState.Unknown;
        // "Disabled with Payload Removed" becomes "disabled with payload removed", which maps to
        // PayloadRemoved. Plain "Disabled" maps to DisabledPayloadRetained.
        if (normalized.StartsWith("disabled", StringComparison.Ordinal))
            return normalized.Contains("payload removed", StringComparison.Ordinal)
                ? FeatureRemovalState.PayloadRemoved
                : FeatureRemovalState.DisabledPayloadRetained;
        if (normalized == "disable pending") return FeatureRemovalState.DisablePending;
        // Both "Enabled" and "Enable Pending" start with "enable" and map to Enabled. Anything
        // else not handled above maps to Unknown.
        return normalized.StartsWith("enable", StringComparison.Ordinal) ? FeatureRemovalState.Enabled : FeatureRemovalState.Unknown;
    }

    /// <summary>Pure parser for DISM image metadata. Uses the last value of each field.</summary>
    public static WindowsImage ParseImage(int index, string text)
    {
        // Takes the last line that carries the label, so a repeated label later in the text
        // overrides earlier ones. A missing label, or an empty value when allowEmpty is false,
        // throws.
        string Field(string name, bool allowEmpty = false)
        {
            // "Version" needs at least one space or tab before its colon; every other label allows
            // none.
            var separator = name == "Version" ? @"[ \t]+:" : @"[ \t]*:";
            // The captured value stops before trailing spaces, tabs and carriage returns, so CRLF
            // output parses the same as LF.
            var matches = Regex.Matches(text, @"(?m)^[ \t]*" + Regex.Escape(name) + separator + @"[ \t]*(.*?)[ \t\r]*$");
            var last = matches.Count > 0 ? matches[^1] : Match.Empty;
            if (!last.Success || (!allowEmpty && last.Groups[1].Value.Length <= 0))
                throw new InvalidDataException($"DISM image metadata is missing '{name}'.");
            return last.Groups[1].Value.Trim();
        }
        // For example, "10.0.22621" parses to a Version with Major 10, Minor 0 and Build 22621,
        // and no revision.
        if (!Version.TryParse(Field("Version"), out var version)) throw new InvalidDataException("DISM returned an invalid Windows version.");
        // Unlike Field, this uses the first "ServicePack Build" line. When present, it becomes the
        // revision: "10.0.22621" with build 1702 gives 10.0.22621.1702.
        var servicePack = Regex.Match(text, @"(?m)^\s*ServicePack Build\s*:\s*(\d+)\s*$");
        if (servicePack.Success) version = new(version.Major, version.Minor, version.Build,
            int.Parse(servicePack.Groups[1].Value, CultureInfo.InvariantCulture));
        // Every non-digit is stripped, so "4,829,115,210 bytes" becomes "4829115210". A value with
        // no digits leaves an empty string, which long.Parse rejects.
        var size = Regex.Replace(Field("Size"), @"[^\d]", "");
        var architecture = Field("Architecture").ToLowerInvariant();
        // Only "amd64" is renamed, to "x64"; other architectures keep their lowercased text, so
        // "ARM64" becomes "arm64".
        if (architecture is "amd64") architecture = "x64";
        // Fields are read in argument order, and the first missing one throws. Description is the
        // only field allowed to be empty.
        return new(index, Field("Name"), Field("Description", true), architecture, version,
            Field("Edition"), Field("Installation"), long.Parse(size, CultureInfo.InvariantCulture));
    }

    /// <summary>Pure parser for DISM's paired DisplayName/PackageName fields.</summary>
    public static IReadOnlyList<ProvisionedApp> ParseApps(string text)
    {
        var apps = new List<ProvisionedApp>();
        string? name = null;
        // Each PackageName pairs with the most recent DisplayName; a later DisplayName before the
        // PackageName replaces the earlier one.
        foreach (var line in text.Split('\n'))
        {
            var display = Regex.Match(line, @"^\s*DisplayName\s*:\s*(.+?)\s*$");
            if (display.Success) name = display.Groups[1].Value;
            var package = Regex.Match(line, @"^\s*PackageName\s*:\s*(.+?)\s*$");
            if (package.Success)
            {
                // A PackageName with no DisplayName waiting throws, and so does a second
                // PackageName after a pair, because name is reset once a pair is added.
                if (name is null) throw new InvalidDataException("DISM returned an app package without its identity.");
                apps.Add(new ProvisionedApp(name, package.Groups[1].Value));
                name = null;
            }
        }
        // A DisplayName with no following PackageName is dropped. Empty input returns an empty
        // list, unlike ParseFeatures.
        return apps;
    }

    /// <summary>An empty parse is rejected as an unverified featureless image.</summary>
    public static IReadOnlyDictionary<string, string> ParseFeatures(string text)
    {
        // Names are keyed case-insensitively. A duplicate feature name makes Add throw.
        var features = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        foreach (var line in text.Split('\n'))
        {
            var feature = Regex.Match(line, @"^\s*Feature Name\s*:\s*(.+?)\s*$");
            if (feature.Success) current = feature.Groups[1].Value;
            var state = Regex.Match(line, @"^\s*State\s*:\s*(.+?)\s*$");
            // A State line counts only after a Feature Name line and is consumed once; stray State
            // lines, such as a header's, are ignored.
            if (state.Success && current is not null)
            {
                features.Add(current, state.Groups[1].Value);
                current = null;
            }
        }
        // Finding no features at all throws, so a failed or unexpected listing is never reported
        // as an empty inventory.
        if (features.Count == 0) throw new InvalidDataException("DISM returned no optional-feature inventory.");
        return features;
    }
}
