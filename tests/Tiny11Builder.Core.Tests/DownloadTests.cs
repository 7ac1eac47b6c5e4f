/*
 * Tests finding and fetching Windows media and the deployment kit through an in-memory HTTP
 * handler. The cases cover resolving the newest ISO and its published hash for a culture,
 * reporting a refused session, resuming a partial download, refusing a wrong hash, installing
 * oscdimg from the ADK, and exporting an inventory as text. Service answers each request with a
 * given function and keeps the requests for counting. Microsoft plays the download page, the SKU
 * list and the link endpoint, and every link it hands out serves the same generated ISO.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tiny11Builder.Core.Tests;

public sealed class DownloadTests : IDisposable
{
    private const string IsoHost = "https://software.download.prss.microsoft.com/dbazure/";
    /// <summary>
    /// Built once for the test class; its random last sector gives a hash that only the French row
    /// of the page publishes.
    /// </summary>
    private static readonly byte[] Iso = CreateIso();
    private static readonly string IsoHash = Convert.ToHexString(SHA256.HashData(Iso));
    private readonly string folder = Directory.CreateTempSubdirectory("t11-download-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// 18 sectors of 2048 bytes, with CD001 at 32769 just after the first byte of the sector at
    /// 32768, and random bytes filling the last sector from 34816 to 36864.
    /// </summary>
    private static byte[] CreateIso()
    {
        var bytes = new byte[18 * 2048];
        "CD001"u8.CopyTo(bytes.AsSpan(32769));
        Random.Shared.NextBytes(bytes.AsSpan(34816));
        return bytes;
    }

    /// <summary>
    /// Records each request before answering, so tests can count or inspect them.
    /// </summary>
    private sealed class Service(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Text(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    private static HttpResponseMessage Image(HttpRequestMessage request)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Iso) };
        // Every full download carries ETag "v1", the tag a resumed part is matched against.
        response.Headers.ETag = new("\"v1\"");
        return response;
    }

    /// <summary>Answers as Microsoft's page, tag endpoint and connector API do, then serves the ISO.</summary>
    private static Service Microsoft(string? refusal = null) => new(request =>
    {
        var uri = request.RequestUri!;
        var query = uri.Query;
        // The page lists two editions and one hash per language row; each row's hash differs, so a
        // test can tell which row was matched.
        if (uri.AbsoluteUri == "https://www.microsoft.com/en-us/software-download/windows11")
            return Text("""
                <select id="product-edition"><option value="" selected="selected">Select Download</option>
                <option value="2935">Windows 11 (older)</option><option value="3262">Windows 11 (multi-edition ISO for x64 devices)</option></select>
                <table><tr><td>English 64-bit</td><td>2222222222222222222222222222222222222222222222222222222222222222</td></tr>
                <tr><td>English International 64-bit</td><td>3333333333333333333333333333333333333333333333333333333333333333</td></tr>
                <tr><td>French 64-bit</td><td>
            """ + IsoHash.ToLowerInvariant() + """
                </td></tr><tr><td>Chinese Simplified 64-bit</td><td>1111111111111111111111111111111111111111111111111111111111111111</td></tr></table>
            """);
        if (uri.Host == "vlscppe.microsoft.com") return Text("");
        if (uri.AbsolutePath.EndsWith("/getskuinformationbyproductedition"))
        {
            // The resolver must ask for edition 3262, the multi-edition x64 option, not the older
            // 2935.
            Assert.Contains("ProductEditionId=3262", query);
            // The SKU languages are English International, English, French and Chinese
            // (Simplified), with Ids 4, 1, 2 and 3; the chosen Id becomes part of the ISO name.
            return Text("""{"Skus":[{"Id":"4","Language":"English International","LocalizedLanguage":"English (United Kingdom)"},""" +
                """{"Id":"1","Language":"English","LocalizedLanguage":"English (United States)","ProductDisplayName":"Windows 11"},""" +
                """{"Id":"2","Language":"French","ProductDisplayName":"Windows 11"},{"Id":"3","Language":"Chinese (Simplified)","ProductDisplayName":"Windows 11"}]}""");
        }
        if (uri.AbsolutePath.EndsWith("/GetProductDownloadLinksBySku"))
        {
            // The links request must name the download page as its referrer.
            Assert.Equal("https://www.microsoft.com/en-us/software-download/windows11", request.Headers.Referrer?.AbsoluteUri);
            // The SKU value follows SKU= in the query, and [4..] drops that prefix.
            var sku = query.Split('&').Single(part => part.StartsWith("SKU="))[4..];
            // A refusal string replaces the link JSON, so the resolver sees the service's error
            // instead.
            return Text(refusal ?? JsonSerializer.Serialize(new
            {
                ProductDownloadOptions = new[] { new { Uri = $"{IsoHost}Win11_25H2_{sku}_x64.iso?t=token&P1=1", DownloadType = 1 } }
            }));
        }
        if (uri.AbsoluteUri.StartsWith(IsoHost)) return Image(request);
        return new(HttpStatusCode.NotFound);
    });

    [Fact]
    public async Task LatestMediaIsDownloadedAndCheckedAgainstThePublishedHash()
    {
        using var http = new HttpClient(Microsoft());
        var media = await new LatestWindowsMedia(http).ResolveAsync("x64", new CultureInfo("fr-FR"), new Progress<string>(), default);
        // fr-FR picks French, Id 2, so the name is Win11_25H2_2_x64.iso and the hash is the one
        // the page gives the French row.
        Assert.Equal(("Win11_25H2_2_x64.iso", "French", IsoHash), (media.FileName, media.Language, media.Sha256));

        var destination = Path.Combine(folder, media.FileName);
        var result = await new OfficialImageDownloader(http).DownloadAsync(media.Url.AbsoluteUri, destination, media.Sha256, null, default);
        Assert.True(result.VerifiedAgainstPublishedHash);
        Assert.Equal(Iso, await File.ReadAllBytesAsync(destination));
        // Only the finished ISO stays in the folder; no part or sidecar file is left.
        Assert.Equal([destination], Directory.GetFiles(folder));
    }

    /// <summary>
    /// zh-CN maps to the Chinese (Simplified) SKU and the Chinese Simplified row, while ga-IE falls
    /// to plain English and its row, not to English International.
    /// </summary>
    [Theory]
    [InlineData("zh-CN", "Chinese (Simplified)", "1111111111111111111111111111111111111111111111111111111111111111")]
    [InlineData("ga-IE", "English", "2222222222222222222222222222222222222222222222222222222222222222")]
    public async Task TheNearestLanguageIsChosenWithItsOwnPublishedHash(string culture, string language, string? hash)
    {
        using var http = new HttpClient(Microsoft());
        var media = await new LatestWindowsMedia(http).ResolveAsync("x64", new CultureInfo(culture), new Progress<string>(), default);
        Assert.Equal(language, media.Language);
        Assert.Equal(hash, media.Sha256);
        Assert.StartsWith(IsoHost, media.Url.AbsoluteUri);
    }

    [Fact]
    public async Task ARefusedSessionIsReportedWithMicrosoftsReason()
    {
        // The error's Value is the text that must reach the exception message.
        using var http = new HttpClient(Microsoft("""{"ValidationContainer":{"Errors":[{"Key":"ErrorSettings.SentinelReject","Value":"Request blocked."}]}}"""));
        var error = await Assert.ThrowsAsync<DownloadServiceException>(() =>
            new LatestWindowsMedia(http).ResolveAsync("x64", new CultureInfo("en-US"), new Progress<string>(), default));
        Assert.Contains("Request blocked.", error.Message);
    }

    [Fact]
    public async Task AStoppedPartIsResumedWithIfRange()
    {
        var destination = Path.Combine(folder, "win.iso");
        // A 20000-byte part, plus a sidecar naming the resource without a query, its ETag and the
        // full length.
        await File.WriteAllBytesAsync(destination + ".part", Iso[..20000]);
        await File.WriteAllTextAsync(destination + ".part.json",
            $$"""{"Resource":"{{IsoHost}}win.iso","ETag":"\"v1\"","Length":{{Iso.Length}}}""");
        var service = new Service(request =>
        {
            // The download must continue at byte 20000, and only while the server still holds ETag
            // v1.
            Assert.Equal(20000, request.Headers.Range?.Ranges.Single().From);
            Assert.Equal("\"v1\"", request.Headers.IfRange?.EntityTag?.Tag);
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(Iso[20000..]) };
            // Content-Range 20000 to 36863 of 36864 completes the file with the remaining bytes.
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(20000, Iso.Length - 1, Iso.Length);
            response.Headers.ETag = new("\"v1\"");
            return response;
        });
        using var http = new HttpClient(service);
        // A fresh link to the same file may carry another query.
        var result = await new OfficialImageDownloader(http).DownloadAsync(IsoHost + "win.iso?t=fresh", destination, IsoHash, null, default);
        // A single request shows the part was continued rather than restarted, even though the
        // link's query differs from the sidecar's resource.
        Assert.Equal((IsoHash, true), (result.Sha256, result.VerifiedAgainstPublishedHash));
        Assert.Equal(Iso, await File.ReadAllBytesAsync(destination));
        Assert.Single(service.Requests);
    }

    [Fact]
    public async Task AWrongPublishedHashIsRefusedAndTheIsoNotKept()
    {
        using var http = new HttpClient(new Service(Image));
        var destination = Path.Combine(folder, "win.iso");
        // Sixty-four a characters cannot match the ISO's hash, so the download is refused and the
        // destination left absent.
        await Assert.ThrowsAsync<InvalidDataException>(() => new OfficialImageDownloader(http)
            .DownloadAsync(IsoHost + "win.iso", destination, new string('a', 64), null, default));
        Assert.False(File.Exists(destination));
    }

    private sealed class Installer(int exitCode) : IProcessRunner
    {
        public List<string> Arguments { get; } = [];

        public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string>? output,
            CancellationToken cancellationToken, bool finishOnCancellation = true)
        {
            Arguments.AddRange(arguments);
            // The kit's root is the argument that follows /installpath.
            var root = arguments[arguments.ToList().IndexOf("/installpath") + 1];
            // Lays the kit out as adksetup.exe does under its install path.
            var tool = Directory.CreateDirectory(Path.Combine(root, "Assessment and Deployment Kit", "Deployment Tools",
                System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "amd64", "Oscdimg"));
            // Only a successful exit writes oscdimg.exe, so the failing case leaves the kit
            // without it.
            if (exitCode == 0) File.WriteAllText(Path.Combine(tool.FullName, "oscdimg.exe"), "MZ");
            return Task.FromResult(new ProcessResult(exitCode, "log"));
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1603)]
    public async Task OscdimgIsInstalledFromMicrosoftsAdkWhenNoneIsFound(int exitCode)
    {
        // Microsoft's link redirects to the installer on its download host.
        var service = new Service(request => request.RequestUri!.Host == "go.microsoft.com"
            ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new("https://download.microsoft.com/download/adk/adksetup.exe") } }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("MZsetup"u8.ToArray()) });
        var installer = new Installer(exitCode);
        var validated = new List<(string, string)>();
        using var http = new HttpClient(service);
        // The validator callback collects each checked file together with the name it is checked
        // against.
        var acquirer = new OscdimgAcquirer(http, installer, (path, name) => validated.Add((Path.GetFileName(path), name)));
        var tools = Path.Combine(folder, "tools");

        var run = acquirer.EnsureAsync(tools, new Progress<string>(), default);
        // With exit 1603 the error names the exit code, and only the downloaded installer was
        // validated.
        if (exitCode != 0)
        {
            Assert.Contains("exit 1603", (await Assert.ThrowsAsync<IOException>(() => run)).Message);
            Assert.Equal([("adksetup.exe", "adksetup.exe")], validated);
            return;
        }
        var oscdimg = await run;
        // The kit installs under tools/adk, and the installer is kept in tools as adksetup.exe
        // with the bytes from the redirect target.
        Assert.StartsWith(Path.Combine(tools, "adk") + Path.DirectorySeparatorChar, oscdimg);
        Assert.Equal("MZsetup", await File.ReadAllTextAsync(Path.Combine(tools, "adksetup.exe")));
        // The install arguments select the deployment tools option.
        Assert.Contains("OptionId.DeploymentTools", installer.Arguments);
        Assert.Equal([("adksetup.exe", "adksetup.exe"), ("oscdimg.exe", "oscdimg.exe")], validated);
        // The stub handler returns the 302 as it is, so the two requests are the short link and
        // the location it names.
        Assert.Equal(2, service.Requests.Count);
    }

    [Fact]
    public void InventoryExportWritesOneLinePerItem()
    {
        var text = InventoryTextExport.Create([
            new(ImageItemKind.ProvisionedApp, "Microsoft.BingNews", "News\r\nfeed", false),
            new(ImageItemKind.Feature, "Printing-PrintToPDFServices-Features", "Print to PDF", true)]);
        // Fields are tab-separated and lines end in CRLF; the line break inside News feed becomes
        // a space, and the flag reads protected or removable.
        Assert.Equal("ProvisionedApp\tMicrosoft.BingNews\tNews feed\tremovable\r\n" +
                     "Feature\tPrinting-PrintToPDFServices-Features\tPrint to PDF\tprotected\r\n", text);
    }
}
