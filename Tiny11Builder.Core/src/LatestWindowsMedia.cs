/*
 * Resolves the newest Windows 11 ISO download link for an architecture and the language nearest
 * the UI culture, plus that language's published SHA-256 when exactly one is found. ResolveAsync
 * reads the English download page, takes the highest product-edition id from it, registers a fresh
 * session id with the tag endpoint, and then makes two connector API calls: one lists the SKUs and
 * one gets the chosen SKU's links. All four requests go through GetAsync under one
 * OfficialTransport, with the page as referrer. Any failure becomes that transport's Unavailable
 * exception, with the service's first error message appended when one is present.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

/// <summary>A Windows 11 ISO offered by Microsoft's download service; Sha256 is null when no published hash matched.</summary>
public sealed record OfficialMedia(string Description, string FileName, string Language, string? Sha256, Uri Url);

/// <summary>Asks Microsoft's software-download service for the newest Windows 11 ISO link.</summary>
public sealed class LatestWindowsMedia(HttpClient client)
{
    /// <summary>
    /// Every API query is appended directly to this base, so it has to keep its trailing slash.
    /// </summary>
    private const string Connector = "https://www.microsoft.com/software-download-connector/api/";
    /// <summary>
    /// Sent unchanged as the profile parameter on both connector calls.
    /// </summary>
    private const string Profile = "606624d44113";

    public static HttpClient CreateClient() => OfficialTransport.CreateClient(TimeSpan.FromSeconds(60));

    public async Task<OfficialMedia> ResolveAsync(string architecture, CultureInfo uiCulture,
        IProgress<string> status, CancellationToken token)
    {
        // Only "arm64", in any letter case, selects the ARM page, and every other architecture
        // string gets the general page.
        var official = architecture.Equals("arm64", StringComparison.OrdinalIgnoreCase)
            ? OfficialImageDownloader.ArmDownloadPage : OfficialImageDownloader.DownloadPage;
        // The English page and API locale keep the language names comparable with the hash table.
        var page = new Uri(official.Replace("/software-download/", "/en-us/software-download/"));
        // One transport carries all four requests, so retries, status reports and errors stay
        // consistent across the whole resolution.
        var transport = new OfficialTransport(status, null, official);
        status.Report("Reading Microsoft's Windows 11 download page…");
        // The HTML is kept for two uses: the edition id now and the hash table at the end.
        var html = await GetAsync(page, page, transport, token).ConfigureAwait(false);
        // The newest product edition has the highest id among the page's download choices.
        var edition = Regex.Matches(html, "<option[^>]*value=\"(\\d+)\"").Select(m => long.Parse(m.Groups[1].Value))
            .DefaultIfEmpty(-1).Max();
        // For example, options valued 2935 and 3113 give 3113. A page with no numeric option gives
        // the -1 from DefaultIfEmpty and stops here.
        if (edition < 0) throw transport.Unavailable("Microsoft's download page lists no Windows 11 ISO.");
        // Both API calls below carry this same session id after it has been registered.
        var session = Guid.NewGuid().ToString();
        // The service refuses API calls from a session that its tag endpoint has not seen.
        await GetAsync(new($"https://vlscppe.microsoft.com/tags?org_id=y6jn8c31&session_id={session}"), page, transport, token).ConfigureAwait(false);
        status.Report("Asking Microsoft for the available languages…");
        // Locale=en-US makes the service return English language names, which Nearest compares
        // with CultureInfo.EnglishName.
        using var skus = await ApiAsync($"getskuinformationbyproductedition?profile={Profile}&ProductEditionId={edition}" +
            $"&SKU=undefined&friendlyFileName=undefined&Locale=en-US&sessionID={session}", page, transport, token).ConfigureAwait(false);
        // A missing or non-array "Skus" becomes an empty list, so Nearest returns null and Refused
        // reports whatever error the service sent.
        var list = skus.RootElement.TryGetProperty("Skus", out var found) && found.ValueKind == JsonValueKind.Array
            ? found.EnumerateArray().ToArray() : [];
        var sku = Nearest(list, uiCulture) ?? throw Refused(skus, transport);
        // Nearest returns only SKUs with a string Language and an Id, so the null-forgiving reads
        // here and below hold.
        var language = sku.GetProperty("Language").GetString()!;
        status.Report($"Asking Microsoft for the {language} download link…");
        // The SKU id comes from the service's answer, so it is escaped before it goes into the
        // query.
        using var links = await ApiAsync($"GetProductDownloadLinksBySku?profile={Profile}&productEditionId=undefined" +
            $"&SKU={Uri.EscapeDataString(sku.GetProperty("Id").GetString()!)}&friendlyFileName=undefined&Locale=en-US&sessionID={session}",
            page, transport, token).ConfigureAwait(false);
        Uri? url = null;
        // The first option whose Uri passes validation wins. Rejected or missing URIs are skipped
        // rather than failing the call.
        if (links.RootElement.TryGetProperty("ProductDownloadOptions", out var options) && options.ValueKind == JsonValueKind.Array)
            foreach (var option in options.EnumerateArray())
                if (option.TryGetProperty("Uri", out var value) && Link(value.GetString()) is { } link) { url = link; break; }
        // This also covers an answer whose options all failed validation.
        if (url is null) throw Refused(links, transport);
        // The page's "Verify your download" table pairs each language with its published SHA-256.
        var hash = Regex.Matches(html, "<td[^>]*>\\s*([^<]+?)\\s*</td>\\s*<td[^>]*>\\s*([0-9A-Fa-f]{64})\\s*</td>")
            .Where(m => Same(Regex.Replace(m.Groups[1].Value, "\\b(64-bit|x64|arm64)\\b", "", RegexOptions.IgnoreCase), language))
            .Select(m => m.Groups[2].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var product = sku.TryGetProperty("ProductDisplayName", out var name) ? name.GetString() : null;
        // Architecture words are removed from the table labels before comparing, so "English
        // 64-bit" matches "English". The hash is kept only when exactly one distinct value
        // matched; none, or several that disagree, leave Sha256 null. The file name comes from the
        // URL path, without its query.
        return new($"{product ?? "Windows 11"} {architecture.ToUpperInvariant()} · {language}",
            Path.GetFileName(url.LocalPath), language, hash.Length == 1 ? OfficialImageDownloader.ValidateHash(hash[0]) : null, url);
    }

    /// <summary>
    /// A URL that ValidateUrl rejects becomes null, so the caller moves on to the next download
    /// option.
    /// </summary>
    private static Uri? Link(string? value)
    {
        try { return value is null ? null : OfficialImageDownloader.ValidateUrl(value); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>The language named like the culture or its nearest parent, else US English.</summary>
    private static JsonElement? Nearest(JsonElement[] skus, CultureInfo culture)
    {
        // Requiring a string Language and an Id here is what makes the later GetProperty calls in
        // ResolveAsync safe from missing-property exceptions.
        bool Named(JsonElement sku, string name) => sku.TryGetProperty("Language", out var language) &&
            language.ValueKind == JsonValueKind.String && sku.TryGetProperty("Id", out _) && Same(language.GetString()!, name);
        // This walks the culture's parents up to the invariant culture. For fr-CA, "French
        // (Canada)" is tried first. It reduces to "FrenchCanada", which differs from "French", so
        // the loop moves on to the parent fr, whose English name "French" matches.
        for (var current = culture; !current.Equals(CultureInfo.InvariantCulture); current = current.Parent)
            foreach (var sku in skus)
                if (Named(sku, current.EnglishName)) return sku;
        // Only a SKU whose letters are exactly "English" matches here. "English International"
        // does not.
        foreach (var sku in skus)
            if (Named(sku, "English")) return sku;
        // A null result makes ResolveAsync throw Refused.
        return null;
    }

    // Letters only, so "Chinese (Simplified)" and "Chinese Simplified" name the same language.
    private static bool Same(string a, string b) =>
        string.Concat(a.Where(char.IsLetter)).Equals(string.Concat(b.Where(char.IsLetter)), StringComparison.OrdinalIgnoreCase);

    private static DownloadServiceException Refused(JsonDocument answer, OfficialTransport transport)
    {
        // The error list is looked for under ValidationContainer when that exists, and otherwise
        // at the root.
        var errors = answer.RootElement.TryGetProperty("ValidationContainer", out var container) ? container : answer.RootElement;
        // Only the first error's Value is appended, after a space. An empty or missing list adds
        // nothing to the message.
        var reason = errors.TryGetProperty("Errors", out var list) && list.ValueKind == JsonValueKind.Array &&
                     list.GetArrayLength() > 0 && list[0].TryGetProperty("Value", out var value) ? " " + value.GetString() : "";
        return transport.Unavailable("Microsoft's download service offered no Windows 11 ISO for this request." + reason +
            " Retry later, use a local ISO, or open Microsoft's official download page.");
    }

    private async Task<JsonDocument> ApiAsync(string query, Uri page, OfficialTransport transport, CancellationToken token)
    {
        var text = await GetAsync(new(Connector + query), page, transport, token).ConfigureAwait(false);
        // The caller owns and disposes the returned document. A parse failure is wrapped so
        // callers see a single exception type.
        try { return JsonDocument.Parse(text); }
        catch (JsonException error) { throw transport.Unavailable("Microsoft's download service sent an unreadable answer.", error); }
    }

    /// <summary>
    /// Every request goes through transport.RunAsync, which calls the lambda once per attempt with
    /// its own tls12 flag and attempt token.
    /// </summary>
    private Task<string> GetAsync(Uri uri, Uri referrer, OfficialTransport transport, CancellationToken token) =>
        transport.RunAsync(uri, async (tls12, attemptToken) =>
        {
            // A new request message is built on each attempt because HttpClient refuses to send
            // the same message twice.
            using var request = OfficialTransport.Request(uri, tls12);
            request.Headers.Referrer = referrer;
            using var response = await client.SendAsync(request, attemptToken).ConfigureAwait(false);
            // The error is thrown inside the attempt so that RunAsync sees the failed status.
            if (!response.IsSuccessStatusCode) throw OfficialTransport.StatusError(response);
            return await response.Content.ReadAsStringAsync(attemptToken).ConfigureAwait(false);
        }, token);
}
