using System.Text.RegularExpressions;
using Tiny11Builder.App;
using Tiny11Builder.Core;
using Xunit;

namespace Tiny11Builder.App.Tests;

public class EnglishCatalogTests
{
    // A key is "Group.Name"; texts set through Translation are written "Property=Group.Name".
    static readonly Regex KeyShape = new(@"^[A-Z][A-Za-z0-9]*\.[A-Z][A-Za-z0-9]*$");
    static readonly Regex Literal = new(@"@?""(?:[^""\\]|\\.)*""");
    static readonly Regex Lookup = new(@"\.(Get|GetOrEnglish|Format)\(");
    // A literal ending in "." that is joined to more text is the prefix of a key built at run time.
    static readonly Regex ComposedPrefix = new(@"""([A-Z][A-Za-z0-9]*)\.""\s*\+");

    [Fact]
    public void EmbeddedEnglishHoldsEveryKeyTheAppNamesWithMatchingPlaceholders()
    {
        var english = LanguageCatalogs.English;
        Assert.Equal("en", english.Info.Id);
        var sources = AppSources().Select(File.ReadAllText).ToArray();

        // Every key-shaped literal, with the number of arguments when it is the key of a Format call.
        var keys = sources.SelectMany(Literals).Select(Unquote)
            .SelectMany(text => text.Split(';')).Select(part => part[(part.IndexOf('=') + 1)..])
            .Where(IsKey).ToHashSet();
        var formatted = sources.SelectMany(FormatKeys).ToLookup(call => call.Key, call => call.Arguments);

        // Keys the app composes: option texts by option id, inventory kinds by enum name.
        Assert.Equal(["Kind", "Option"], sources.SelectMany(s => ComposedPrefix.Matches(s)).Select(m => m.Groups[1].Value).Distinct().Order());
        keys.UnionWith(CleanupCatalog.Options.SelectMany(o => new[] { $"Option.{o.Id}.Title", $"Option.{o.Id}.Description" }));
        keys.UnionWith(Enum.GetNames<ImageItemKind>().Select(kind => "Kind." + kind));

        string[] missing = [.. keys.Where(key => !english.Contains(key)).Order()];
        Assert.True(missing.Length == 0, "Missing from en.json: " + string.Join(", ", missing));
        string[] mismatched = [.. keys.Where(key => english.Contains(key)).Select(key =>
                (Key: key, Expected: Placeholders(english.Get(key)), Passed: formatted[key].DefaultIfEmpty(0).ToArray()))
            .Where(use => use.Passed.Any(count => count != use.Expected))
            .Select(use => $"{use.Key}: text has {use.Expected}, callers pass {string.Join("/", use.Passed)}")];
        Assert.True(mismatched.Length == 0, "Placeholders differ: " + string.Join("; ", mismatched));
    }

    static IEnumerable<string> AppSources()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "Tiny11Builder.App"))) directory = directory.Parent!;
        return Directory.EnumerateFiles(Path.Combine(directory.FullName, "Tiny11Builder.App"), "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(part => part is "obj" or "bin"));
    }

    static bool IsKey(string text) => KeyShape.IsMatch(text) && !text.StartsWith("AutomationProperties.", StringComparison.Ordinal);

    static IEnumerable<string> Literals(string source) => Literal.Matches(source).Select(m => m.Value);

    static string Unquote(string literal) => literal.TrimStart('@')[1..^1];

    /// <summary>The key literals in the first argument of each Format call, with the number of arguments after it.</summary>
    static IEnumerable<(string Key, int Arguments)> FormatKeys(string source) =>
        Lookup.Matches(source).Where(m => m.Groups[1].Value == "Format").SelectMany(m =>
        {
            var arguments = Arguments(source, m.Index + m.Length);
            return Literals(arguments[0]).Select(Unquote).Where(IsKey).Select(key => (key, arguments.Count - 1));
        });

    /// <summary>Splits a call's arguments at the top-level commas, skipping string and character literals.</summary>
    static List<string> Arguments(string source, int start)
    {
        var arguments = new List<string>();
        int depth = 0, from = start;
        for (int index = start; ; index++)
        {
            char c = source[index];
            if (c is '"' or '\'')
            {
                var literal = c == '"' ? Literal.Match(source, index) : Regex.Match(source[index..], @"^'(?:[^'\\]|\\.)+'");
                index += literal.Length - 1;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth > 0) depth--;
            else if (c is ',' or ')' && depth == 0)
            {
                arguments.Add(source[from..index]);
                from = index + 1;
                if (c == ')') return arguments;
            }
        }
    }

    /// <summary>The number of arguments a text needs: one more than its highest placeholder index.</summary>
    static int Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
}
