/*
 * Loads interface translations and chooses the active one. LanguageCatalog.Parse validates a JSON
 * language file. The embedded English catalog is the baseline: other catalogs may only use English
 * keys, must match its format placeholders, and fall back to it for missing text.
 * LanguageCatalogs.Load reads the top-level *.json files of a directory and records per-file
 * failures as problems instead of throwing. Resolve then picks a catalog from a saved preference
 * or the system culture. LanguagePreference persists that choice, and UiText holds the current
 * catalog for the whole app, raising Changed when Select swaps it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tiny11Builder.App;

internal sealed record LanguageInfo(string Id, string Name);
internal sealed record LanguageFileProblem(string FileName, string Message);

internal sealed class LanguageCatalog
{
    /// <summary>
    /// Two or three letters followed by any number of hyphen-separated subtags of 2–8
    /// alphanumerics, e.g. "en", "pt-BR", "zh-Hant-TW".
    /// </summary>
    private static readonly Regex LanguageId = new("^[A-Za-z]{2,3}(?:-[A-Za-z0-9]{2,8})*$", RegexOptions.CultureInvariant);
    private readonly IReadOnlyDictionary<string, string> strings;
    private readonly LanguageCatalog? english;

    private LanguageCatalog(LanguageInfo info, Dictionary<string, string> strings, LanguageCatalog? english)
    {
        Info = info; this.strings = new ReadOnlyDictionary<string, string>(strings); this.english = english;
        // Lists the English keys this catalog lacks; the list is empty for English itself, which
        // has no baseline.
        MissingKeys = english is null ? [] : [.. english.Keys.Where(key => !strings.ContainsKey(key))];
    }
    public LanguageInfo Info { get; }
    public IEnumerable<string> Keys => strings.Keys;
    public IReadOnlyList<string> MissingKeys { get; }
    public bool Contains(string key) => strings.ContainsKey(key);
    /// <summary>
    /// Falls back to English, then to the bracketed key, so a missing "Common.Next" shows
    /// "[Common.Next]".
    /// </summary>
    public string Get(string key) => strings.TryGetValue(key, out var value) ? value : english?.Get(key) ?? $"[{key}]";
    public string GetOrEnglish(string key, string fallback) =>
        strings.TryGetValue(key, out var value) ? value : english?.Contains(key) is true ? english.Get(key) : fallback;
    public string Format(string key, params object?[] arguments) => string.Format(Culture, Get(key), arguments);
    public CultureInfo Culture => CultureInfo.GetCultureInfo(Info.Id);

    public static LanguageCatalog Parse(string json, LanguageCatalog? english = null)
    {
        // A depth of 8 leaves room for the expected two-level shape while bounding nesting.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("A language file must be a JSON object.");
        var allowed = new HashSet<string>(StringComparer.Ordinal);
        // JsonDocument keeps repeated property names, so the HashSet rejects duplicates; any name
        // other than the three expected ones is rejected too.
        foreach (var property in root.EnumerateObject())
            if (!allowed.Add(property.Name) || property.Name is not ("language" or "name" or "strings"))
                throw new InvalidDataException($"Unknown or duplicate language property: {property.Name}");

        var id = RequiredText(root, "language");
        var name = RequiredText(root, "name");
        if (id.Length > 80 || !LanguageId.IsMatch(id) || name.Length > 100)
            throw new InvalidDataException("Invalid language identifier or display name.");
        // The pattern accepts ids that .NET has no culture for; this call rejects them, and the
        // Culture property relies on that check.
        try { CultureInfo.GetCultureInfo(id); }
        catch (CultureNotFoundException e) { throw new InvalidDataException("Unsupported language identifier.", e); }
        // Without a baseline, the file being parsed must be English itself, which is how
        // ReadEnglish calls Parse.
        if (english is null && id != "en") throw new InvalidDataException("The baseline language must be English (en).");
        if (!root.TryGetProperty("strings", out var stringsElement) || stringsElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A language file needs a strings object.");
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in stringsElement.EnumerateObject())
        {
            if (item.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.Value.GetString()))
                throw new InvalidDataException($"A translation must not be empty: {item.Name}");
            var value = item.Value.GetString()!;
            // Keys must be 1–180 characters and values at most 16,000; a repeated key fails
            // TryAdd.
            if (item.Name.Length is > 180 or 0 || value.Length > 16_000 || !strings.TryAdd(item.Name, value))
                throw new InvalidDataException($"Invalid or duplicate translation key: {item.Name}");
            // A translation may omit English keys (they appear in MissingKeys) but may not add new
            // ones.
            if (english is not null && !english.Contains(item.Name)) throw new InvalidDataException($"Unknown translation key: {item.Name}");
            try
            {
                // A FormatException from malformed text is wrapped below as InvalidDataException,
                // so Load records it as a file problem.
                var fields = Placeholders(value);
                // The lists are compared after sorting, so placeholders may be reordered but not
                // added, dropped or changed; "{0} of {1}" and "{1} von {0}" both give "0\n1".
                if (english is not null && fields != Placeholders(english.Get(item.Name)))
                    throw new InvalidDataException($"Format placeholders differ from English: {item.Name}");
            }
            catch (FormatException fe) { throw new InvalidDataException($"Invalid format placeholders: {item.Name}", fe); }
        }
        if (strings.Count == 0) throw new InvalidDataException("The language file has no strings.");
        return new LanguageCatalog(new LanguageInfo(id, name), strings, english);
    }
    private static string RequiredText(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException("Missing language property: " + property);
        return value.GetString()!;
    }
    private static string Placeholders(string text)
    {
        // Rejects invalid composite format text, such as a stray "}", before the manual scan.
        System.Text.CompositeFormat.Parse(text);
        var found = new List<string>();
        for (var index = 0; index < text.Length; index++)
            if (text[index] == '{')
            {
                // "{{" is an escaped brace, not a placeholder, so both characters are skipped.
                if (index + 1 < text.Length && text[index + 1] == '{') { index++; continue; }
                var end = text.IndexOf('}', index + 1);
                if (end < 0) throw new FormatException("Unclosed placeholder.");
                // Takes the whole text between the braces, e.g. "{0:N2}" gives "0:N2", so format
                // specifiers must also match English.
                found.Add(text[(index + 1)..end]); index = end;
            }
        // Sorting makes the result independent of order; duplicates are kept, so "{0} {0}" differs
        // from "{0}".
        found.Sort(StringComparer.Ordinal);
        return string.Join("\n", found);
    }
}

internal sealed class LanguageCatalogs
{
    private const int MaximumFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Built from the embedded resource at type initialization; a missing or invalid resource
    /// throws there.
    /// </summary>
    public static LanguageCatalog English { get; } = ReadEnglish();
    private readonly Dictionary<string, LanguageCatalog> catalogs;
    private LanguageCatalogs(Dictionary<string, LanguageCatalog> catalogs, IReadOnlyList<LanguageFileProblem> problems)
    {
        this.catalogs = catalogs;
        Problems = problems;
        Available = [.. catalogs.Values.OrderBy(catalog => catalog.Info.Id == "en" ? 0 : 1)
            .ThenBy(catalog => catalog.Info.Name, StringComparer.Ordinal).Select(catalog => catalog.Info)];
    }
    public IReadOnlyList<LanguageInfo> Available { get; }
    public IReadOnlyList<LanguageFileProblem> Problems { get; }

    public static LanguageCatalogs Load(string directory)
    {
        // Keys ignore case, so an id such as "EN-us" still matches. English is seeded so it is
        // present even when the directory is missing or unreadable.
        var catalogs = new Dictionary<string, LanguageCatalog>(StringComparer.OrdinalIgnoreCase) { ["en"] = English };
        var problems = new List<LanguageFileProblem>();
        try
        {
            if (!Directory.Exists(directory)) return new LanguageCatalogs(catalogs, problems);
            foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                         .Order(StringComparer.Ordinal))
            {
                try
                {
                    // The size is checked before reading, so an oversized file is never loaded
                    // into memory.
                    if (new FileInfo(path).Length > MaximumFileBytes) throw new InvalidDataException("The language file is too large.");
                    var catalog = LanguageCatalog.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), English);
                    // The file name must equal the declared id, e.g. "de-DE.json" must declare
                    // "de-DE" (case ignored).
                    if (!Path.GetFileNameWithoutExtension(path).Equals(catalog.Info.Id, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The file name must match its language identifier.");
                    // A second file for the same id is recorded as a problem. An "en" file may
                    // replace the built-in entry, but other catalogs keep the built-in English as
                    // their baseline.
                    if (catalogs.ContainsKey(catalog.Info.Id) && catalog.Info.Id != "en")
                        throw new InvalidDataException("Duplicate language identifier.");
                    catalogs[catalog.Info.Id] = catalog;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
                {
                    problems.Add(new(Path.GetFileName(path), e.Message));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { problems.Add(new(Path.GetFileName(directory), e.Message)); }
        return new LanguageCatalogs(catalogs, problems);
    }
    public LanguageCatalog Resolve(string? preference, CultureInfo systemCulture)
    {
        // A loaded explicit preference wins; "system" or an unknown id falls through to the system
        // culture.
        if (preference is not null and not "system" && catalogs.TryGetValue(preference, out var selected)) return selected;
        var culture = systemCulture;
        // Walks up the parent cultures, e.g. "de-AT" then "de", and stops at the invariant
        // culture, whose name is empty.
        while (culture.Name.Length > 0)
        {
            if (catalogs.TryGetValue(culture.Name, out var exact)) return exact;
            culture = culture.Parent;
        }
        // As a last resort, takes the first catalog by id that shares the two-letter language,
        // e.g. system "pt-BR" with only "pt-PT" loaded; otherwise English.
        return catalogs.Values.OrderBy(catalog => catalog.Info.Id, StringComparer.Ordinal)
                   .FirstOrDefault(catalog => catalog.Culture.TwoLetterISOLanguageName == systemCulture.TwoLetterISOLanguageName)
               ?? catalogs["en"];
    }
    public bool IsAvailable(string? preference) => preference == "system" || catalogs.ContainsKey(preference!);
    private static LanguageCatalog ReadEnglish()
    {
        using var stream = typeof(LanguageCatalogs).Assembly
                               .GetManifestResourceStream("Tiny11Builder.App.Languages.en.json")
                           ?? throw new InvalidDataException("The built-in English language catalog is missing.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return LanguageCatalog.Parse(reader.ReadToEnd());
    }
}

internal sealed record LanguagePreference(string Language)
{
    public static LanguagePreference Read(string path)
    {
        // With no saved file, the app follows the system language.
        if (!File.Exists(path)) return new("system");
        var value = JsonSerializer.Deserialize<LanguagePreference>(File.ReadAllText(path));
        // Rejects a null, empty or over-80-character value; the value is not checked against the
        // loaded catalogs here.
        if (value?.Language is not { Length: > 0 and <= 80 }) throw new InvalidDataException("Invalid saved interface language.");
        return value;
    }
    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(path, JsonSerializer.Serialize(this), new System.Text.UTF8Encoding(false));
    }
}

internal static class UiText
{
    private static LanguageCatalog current = LanguageCatalogs.English;
    /// <summary>
    /// Maps English text back to its key so text stored in English can be translated; when several
    /// keys share the same text, the first key wins.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishKeys =
        LanguageCatalogs.English.Keys.GroupBy(key => LanguageCatalogs.English.Get(key), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    public static event Action? Changed;
    public static LanguageCatalog Current => current;
    public static string Get(string key) => current.Get(key);
    public static string GetOrEnglish(string key, string fallback) => current.GetOrEnglish(key, fallback);
    public static string Format(string key, params object?[] arguments) => current.Format(key, arguments);
    /// <summary>
    /// Text that is not an English string is returned unchanged.
    /// </summary>
    public static string FromEnglish(string text) => EnglishKeys.TryGetValue(text, out var key) ? current.Get(key) : text;
    public static string Relocalize(LanguageCatalog previous, string text)
    {
        // Finds the key whose text in the previous language equals the shown text, so
        // already-translated text can move to the new language; otherwise the text is treated as
        // English.
        var key = LanguageCatalogs.English.Keys.FirstOrDefault(candidate => previous.Get(candidate) == text);
        return key is null ? FromEnglish(text) : current.Get(key);
    }
    /// <summary>
    /// The catalog is swapped before Changed fires, so handlers reading UiText see the new
    /// language.
    /// </summary>
    public static void Select(LanguageCatalog catalog) { current = catalog; Changed?.Invoke(); }
}
