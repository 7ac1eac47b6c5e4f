using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Tiny11Builder.Core;

/// <summary>Outcome of a download: the file path, its SHA-256 digest, and whether
/// the digest was checked against a published hash.</summary>
public sealed record DownloadResult(string Path, string Sha256, bool VerifiedAgainstPublishedHash);

/// <summary>A snapshot of a running download: bytes committed so far, the
/// full-content size if the server advertised one, and the measured rate.</summary>
public sealed record DownloadProgress(long Bytes, long? Total, double BytesPerSecond)
{
    /// <summary>The completion percentage when the full-content size is known
    /// (null otherwise).</summary>
    public double? Percent => Total is > 0 ? Bytes * 100.0 / Total.Value : null;
}
