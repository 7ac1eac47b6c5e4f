/*
 * Hashes files with SHA-256 in large chunks, checks WIM headers, and builds and verifies a
 * manifest of the staged media tree. MediaManifest.Files walks the tree depth-first and rejects
 * any reparse point. CreateAsync and VerifyAsync both hash through Digest.HashAsync on up to eight
 * parallel workers. CreateAsync produces the sorted CheckpointFile list that CheckpointStore
 * validates. VerifyAsync later checks the tree on disk against that list.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Tiny11Builder.Core;

/// <summary>
/// Chunked SHA-256 with progress, and structural validation of WIM headers.
/// </summary>
internal static class Digest
{
    private const int WimHeaderSize = 208;

    /// <summary>
    /// True only for exactly 64 hex characters in either case; null, shorter or longer strings
    /// fail.
    /// </summary>
    public static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static async Task<(long Length, string Sha256)> HashAsync(
        string path, Action<double>? progress, CancellationToken token)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each read asks for 4 MiB, four times the 1 MiB FileStream buffer, so large files need
        // fewer awaits.
        var buffer = new byte[4 * 1024 * 1024];
        var length = stream.Length;
        long total = 0;
        // Progress is throttled to 5% steps rather than reported for every chunk.
        var nextReport = 5d;
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            total += read;
            // A zero-length file reports no progress at all, but its empty-input hash is still
            // returned.
            if (progress is not null && length > 0)
            {
                var percent = total * 100.0 / length;
                if (percent >= nextReport)
                {
                    // The cap matters if the file grows while it is read, since total can then
                    // pass the starting length.
                    progress(Math.Min(percent, 100));
                    // Example: at 12.3% the next threshold is Floor(2.46) * 5 + 5 = 15, so nothing
                    // more is reported until 15%. One large jump skips the steps in between.
                    nextReport = Math.Floor(percent / 5) * 5 + 5;
                }
            }
        }
        // Length is the count of bytes actually read, not stream.Length. The digest is uppercase
        // hex, so callers compare it case-insensitively.
        return (total, Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Same uppercase hex form as HashAsync, for data already held in memory.
    /// </summary>
    public static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Fail-closed tripwire for a WIM file: header present, 208-byte header size, some image present,
    /// and not mid-write. It does not catch a forged-but-consistent file - the digest is what binds the
    /// checkpoint to the exact bytes.
    /// </summary>
    public static void RequireCompleteWim(string path, string description)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < WimHeaderSize)
            throw new InvalidDataException(description + " is too small to be a Windows image.");

        Span<byte> header = stackalloc byte[WimHeaderSize];
        // The length check above means ReadExactly always has 208 bytes to read here.
        stream.ReadExactly(header);

        // MS-WIM header: magic "MSWIM\0\0\0" (:0), header size (:8), Flags (:16), image count (:44).
        if (!header[..8].SequenceEqual("MSWIM\0\0\0"u8))
            throw new InvalidDataException(description + " has no valid WIM header.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) != WimHeaderSize)
            throw new InvalidDataException(description + " has an unexpected WIM header size.");
        // Bit 0x40 of the flags field is the bit the message reports as write-in-progress.
        if ((BinaryPrimitives.ReadUInt32LittleEndian(header[16..]) & 0x00000040) != 0)
            throw new InvalidDataException(description + " was left mid-write (its write-in-progress flag is set).");
        if (BinaryPrimitives.ReadUInt32LittleEndian(header[44..]) == 0)
            throw new InvalidDataException(description + " contains no images.");
    }
}

internal static class MediaManifest
{
    /// <summary>
    /// Never follows a reparse point: any file or directory reparse point found under the root is rejected.
    /// </summary>
    public static IEnumerable<string> Files(string root)
    {
        // The iterator is lazy, so a reparse point throws only when enumeration reaches it. Every
        // yielded path is a full path under root.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            // This is checked before Directory.Exists, so a junction or symlinked directory is
            // rejected rather than descended.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The staged media contains a reparse point, which is never followed: " + entry);
            if (Directory.Exists(entry))
            {
                foreach (var file in Files(entry)) yield return file;
                continue;
            }
            yield return entry;
        }
    }

    /// <summary>Whole-file SHA-256 of every staged file, with between one and eight hashing workers.</summary>
    public static async Task<IReadOnlyList<CheckpointFile>> CreateAsync(string root, int workers, CancellationToken token)
    {
        // Materializing first makes a reparse point fail before any hashing work starts.
        var files = Files(root).ToArray();
        var entries = new CheckpointFile[files.Length];
        // Each worker writes only its own index, so the array needs no lock.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, files.Length),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(workers, 1, 8), CancellationToken = token },
            async (index, cancellation) =>
            {
                var (length, sha) = await Digest.HashAsync(files[index], progress: null, cancellation).ConfigureAwait(false);
                entries[index] = new CheckpointFile(Path.GetRelativePath(root, files[index]), length, sha);
            }).ConfigureAwait(false);

        // Sorting makes the result independent of worker timing, using the same case-insensitive
        // order used for matching elsewhere.
        return entries.OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Exact relative paths and no extras beyond the tolerated ones. A file may instead match its
    /// alternate hash; the paths that did so are returned.
    /// </summary>
    public static async Task<IReadOnlyList<string>> VerifyAsync(
        string root,
        IReadOnlyList<CheckpointFile> expected,
        IReadOnlyDictionary<string, string> alternates,
        IReadOnlySet<string> toleratedExtras,
        int workers,
        Action<double>? progress,
        CancellationToken token)
    {
        // Tolerated extras may be present but are never hashed or returned.
        var present = Files(root).Select(file => Path.GetRelativePath(root, file)).ToArray();
        var listed = expected.Select(entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unexpected = present.FirstOrDefault(file => !listed.Contains(file) && !toleratedExtras.Contains(file));
        if (unexpected is not null)
            throw new InvalidDataException("The saved media contains an unexpected file: " + unexpected);

        var presentSet = present.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingEntry = expected.FirstOrDefault(entry => !presentSet.Contains(entry.RelativePath));
        if (missingEntry is not null)
            throw new InvalidDataException("A saved media file is missing: " + missingEntry.RelativePath);

        // Workers add to this bag concurrently, so the order of the returned paths is not
        // deterministic.
        var matchedAlternate = new ConcurrentBag<string>();
        var done = 0;
        await Parallel.ForEachAsync(
            expected,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(workers, 1, 8), CancellationToken = token },
            async (entry, cancellation) =>
            {
                var (length, sha) = await Digest.HashAsync(Path.Combine(root, entry.RelativePath), null, cancellation).ConfigureAwait(false);
                // A match on the alternate hash skips the length check entirely; only the digest
                // is compared.
                if (alternates.TryGetValue(entry.RelativePath, out var alternate)
                    && sha.Equals(alternate, StringComparison.OrdinalIgnoreCase))
                {
                    matchedAlternate.Add(entry.RelativePath);
                }
                else if (length != entry.Length || !sha.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Throwing inside a worker ends the parallel loop, and the exception is
                    // rethrown from the await.
                    throw new InvalidDataException("A saved media file changed after the checkpoint: " + entry.RelativePath);
                }
                // Progress counts finished files, not bytes; for example, 3 of 4 gives 75. With an
                // empty list the body never runs, so no division by zero occurs.
                progress?.Invoke(Interlocked.Increment(ref done) * 100.0 / expected.Count);
            }).ConfigureAwait(false);

        return matchedAlternate.ToArray();
    }
}
