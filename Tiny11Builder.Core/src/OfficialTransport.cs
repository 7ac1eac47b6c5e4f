/*
 * Sends download requests through one HttpClient whose Routing handler chooses, per request,
 * between a default-protocol handler and a TLS 1.2-only handler. Both handlers share cookies and
 * do not follow redirects. RunAsync repeats a caller-supplied attempt. Classify turns each
 * exception into a Failure or lets it propagate. Fatal failures stop at once, slow ones allow two
 * attempts and others four, with doubling waits that a Retry-After can lengthen. Handshake
 * failures switch TLS mode between attempts, and the mode that last succeeded is kept for the next
 * call. Exhausted failures become a DownloadServiceException that carries advice and the official
 * page.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Tiny11Builder.Core;

/// <summary>HTTP client and retry policy used only for Microsoft's Windows 11 download products.</summary>
internal sealed class OfficialTransport
{
    private readonly IProgress<string>? progress;
    /// <summary>
    /// Optional replacement for Task.Delay between attempts; when null, Task.Delay is used.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task>? delay;
    private readonly string officialPage;
    /// <summary>
    /// Attempt limit for ordinary transient failures, and also the total shown in progress
    /// messages, even when a slow failure stops at SlowAttempts.
    /// </summary>
    internal const int MaxAttempts = 4;
    private const int SlowAttempts = 2;
    /// <summary>
    /// If a wait, computed or suggested by the server, is longer than this, retrying ends instead
    /// of sleeping.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);
    private static readonly HttpRequestOptionsKey<bool> Tls12Only = new("Tiny11Builder.Tls12Only");
    private static readonly Failure Rejected = new("failed Windows' certificate or TLS security check",
        "The app never bypasses certificate checks; check the PC's date and any HTTPS-scanning proxy or antivirus.",
        Fatal: true);
    private const string Choices = "Retry later, use a local ISO, or open Microsoft's official download page.";
    /// <summary>
    /// TLS mode of the last successful RunAsync attempt, used as the starting mode of the next
    /// call.
    /// </summary>
    private bool tls12;

    public OfficialTransport(IProgress<string>? progress, Func<TimeSpan, CancellationToken, Task>? delay, string officialPage)
    {
        this.progress = progress;
        this.delay = delay;
        this.officialPage = officialPage;
    }

    internal static HttpClient CreateClient(TimeSpan timeout)
    {
        var (standard, tls12) = CreateHandlers();
        // Because disposeHandler is true, disposing the client disposes Routing, which in turn
        // disposes both inner handlers.
        return new HttpClient(new Routing(standard, tls12), disposeHandler: true) { Timeout = timeout };
    }

    /// <summary>Two handlers sharing one cookie jar: one with the system's default protocols, one limited to TLS 1.2.</summary>
    internal static (HttpClientHandler Standard, HttpClientHandler Tls12) CreateHandlers()
    {
        // A shared jar keeps cookies when a retry switches TLS mode.
        var cookies = new CookieContainer();

        // Redirects are off, so 3xx responses reach the caller's attempt rather than being
        // followed.
        HttpClientHandler Create(SslProtocols protocols) => new()
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = cookies,
            SslProtocols = protocols
        };

        // SslProtocols.None leaves the protocol choice to the operating system.
        return (Create(SslProtocols.None), Create(SslProtocols.Tls12));
    }

    internal static HttpRequestMessage Request(Uri uri, bool tls12)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (tls12)
        {
            // Routing reads this option to pick the TLS 1.2 handler.
            request.Options.Set(Tls12Only, true);
        }
        return request;
    }

    /// <summary>
    /// A missing option counts as false, so plain requests use the default handler.
    /// </summary>
    internal static bool UsesTls12(HttpRequestMessage request) =>
        request.Options.TryGetValue(Tls12Only, out var enabled) && enabled;

    internal static HttpRequestException StatusError(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        // Uses Retry-After as a delta, or as a date minus now; for example, a date 20 s ahead
        // gives 20 s, while a past date becomes null below.
        var wait = header?.Delta ?? (header?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
        return new HttpStatusError(response.StatusCode, wait > TimeSpan.Zero ? wait : null);
    }

    /// <summary>
    /// Carries the Retry-After wait so Classify can honour it.
    /// </summary>
    private sealed class HttpStatusError(HttpStatusCode code, TimeSpan? retryAfter)
        : HttpRequestException($"HTTP {(int)code}", null, code)
    {
        public TimeSpan? RetryAfter { get; } = retryAfter;
    }

    internal DownloadServiceException Unavailable(string message, Exception? inner = null) =>
        new(message, inner) { OfficialPage = officialPage };

    /// <summary>Whether an error is a transient failure that may be retried.</summary>
    internal static bool IsInterruption(Exception error, CancellationToken token) =>
        Classify(error, token) is { Fatal: false };

    /// <summary>Runs a request with the official retry policy; <paramref name="attempt"/> gets the TLS 1.2 flag.</summary>
    internal async Task<T> RunAsync<T>(Uri uri, Func<bool, CancellationToken, Task<T>> attempt, CancellationToken token)
    {
        var current = tls12;
        // Records whether any attempt used TLS 1.2, for the final message.
        var usedTls12 = false;
        for (var number = 1;; number++)
        {
            usedTls12 |= current;
            try
            {
                // Exceptions that Classify maps to null, such as caller cancellation or an
                // existing DownloadServiceException, skip the catch and propagate unchanged.
                var result = await attempt(current, token).ConfigureAwait(false);
                tls12 = current;
                return result;
            }
            catch (Exception error) when (Classify(error, token) is { } failure)
            {
                // Backoff is 1, 2, 4 and then 8 s for attempts 1 to 4, capped at 8 s.
                var wait = TimeSpan.FromSeconds(Math.Min(1 << (number - 1), 8));
                // Retry-After can only lengthen the wait, never shorten it.
                if (failure.RetryAfter is { } suggested && suggested > wait)
                {
                    wait = suggested;
                }
                // For example, a slow failure on attempt 2 throws, and a Retry-After of 60 s
                // throws at once because it exceeds MaxWait.
                if (failure.Fatal || number >= (failure.Slow ? SlowAttempts : MaxAttempts) || wait > MaxWait)
                {
                    throw Describe(uri, failure, number, usedTls12, error);
                }
                if (failure.Handshake)
                {
                    // A handshake failure makes the next attempt use the other TLS mode.
                    current = !current;
                }

                var tls = failure.Handshake ? current ? " with TLS 1.2" : " with the default TLS settings" : "";
                // The next attempt number is shown against MaxAttempts.
                progress?.Report($"Microsoft's download service {failure.Problem}. Retrying{tls} in " +
                    $"{Math.Ceiling(wait.TotalSeconds):0} s (attempt {number + 1} of {MaxAttempts}).");
                // The wait runs outside the try, so a cancelled token ends it by throwing straight
                // out of RunAsync.
                await (delay?.Invoke(wait, token) ?? Task.Delay(wait, token)).ConfigureAwait(false);
            }
        }
    }

    private DownloadServiceException Describe(Uri uri, Failure failure, int attempts, bool usedTls12, Exception inner)
    {
        // Empty for fatal failures or a single attempt; otherwise, for example, " on all 4
        // attempts, including TLS 1.2".
        var history = failure.Fatal || attempts <= 1 ? "" : $" on all {attempts} attempts" +
            (failure.Handshake && usedTls12 ? ", including TLS 1.2" : "");
        var advice = failure.Advice.Length > 0 ? failure.Advice + " " : "";
        return Unavailable($"Microsoft's download service ({uri.IdnHost}) {failure.Problem}{history}. {advice}{Choices}", inner);
    }

    /// <summary>
    /// Fatal stops retrying, Handshake toggles TLS mode, and Slow caps attempts at SlowAttempts.
    /// </summary>
    private sealed record Failure(string Problem, string Advice = "", bool Fatal = false,
        bool Handshake = false, bool Slow = false, TimeSpan? RetryAfter = null);

    private static Failure? Classify(Exception error, CancellationToken token)
    {
        // Already-described failures are not wrapped again.
        if (error is DownloadServiceException)
        {
            return null;
        }
        if (error is OperationCanceledException)
        {
            // An HttpClient timeout arrives as a cancellation with an inner TimeoutException while
            // the caller's token is not cancelled; only that case is retried.
            if (token.IsCancellationRequested || error.InnerException is not TimeoutException)
            {
                return null;
            }
            return new Failure("did not respond in time", Slow: true);
        }
        // Checked before the general HttpRequestException cases because HttpStatusError derives
        // from it.
        if (error is HttpStatusError { StatusCode: { } code } status)
        {
            return Status(code, status.RetryAfter);
        }
        if (error is HttpRequestException { StatusCode: { } statusCode })
        {
            return Status(statusCode, null);
        }
        if (error is HttpRequestException request)
        {
            // Skips the request exception itself and keeps only its inner causes.
            var underlying = Chain(request).Skip(1).ToArray();
            var blocked = underlying.Any(e => e is IOException or SocketException);
            // A secure-connection error with an IO or socket cause counts as a dropped handshake
            // and is retried; without one, it counts as a certificate or TLS rejection and is
            // fatal.
            return request.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => new Failure(
                    "could not be found by name (DNS)", "Check the network, VPN and DNS settings.", Fatal: true),
                HttpRequestError.ProxyTunnelError => new Failure(
                    "could not be reached through the configured proxy", "Check the proxy settings.", Fatal: true),
                HttpRequestError.SecureConnectionError => blocked ? new Failure(
                        "closed the secure connection", "A firewall, proxy or antivirus may be blocking it.", Handshake: true)
                    : Rejected,
                _ when underlying.OfType<SocketException>().Any(e => e.SocketErrorCode == SocketError.TimedOut) =>
                    new Failure("did not respond in time", Slow: true),
                _ when blocked => new Failure("dropped the connection"),
                _ => null
            };
        }
        // Covers exceptions that HttpClient did not wrap, such as those thrown while reading a
        // response body.
        return error switch
        {
            AuthenticationException => Rejected,
            SocketException { SocketErrorCode: SocketError.TimedOut } => new Failure("did not respond in time", Slow: true),
            SocketException or IOException => new Failure("dropped the connection"),
            _ => null
        };
    }

    /// <summary>
    /// For example, 503 with Retry-After 5 s is retryable and waits at least 5 s, while 404 is
    /// fatal.
    /// </summary>
    private static Failure Status(HttpStatusCode code, TimeSpan? retryAfter) => (int)code switch
    {
        408 or 429 or 500 or 502 or 503 or 504 => new Failure($"is busy or unavailable (HTTP {(int)code})", "", false, false, false, retryAfter),
        _ => new Failure($"refused the request (HTTP {(int)code})", "", Fatal: true)
    };

    /// <summary>
    /// Yields the exception and then each inner exception in turn.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            yield return current;
        }
    }

    /// <summary>
    /// Sends each request through the TLS 1.2 invoker or the default invoker, depending on the
    /// request option.
    /// </summary>
    internal sealed class Routing(HttpMessageHandler standard, HttpMessageHandler tls12) : HttpMessageHandler
    {
        /// <summary>
        /// Each invoker owns and disposes its handler.
        /// </summary>
        private readonly HttpMessageInvoker standard = new(standard, disposeHandler: true);
        private readonly HttpMessageInvoker restricted = new(tls12, disposeHandler: true);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            (UsesTls12(request) ? restricted : standard).SendAsync(request, token);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                standard.Dispose();
                // Both invokers are disposed so that both handlers and their connections are
                // released.
                restricted.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
