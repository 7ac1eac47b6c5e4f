/*
 * Rejects streams that are not ISO or UDF images. The length must be a multiple of 2048 and at
 * least 34816, which is one sector past 32768, and a known signature must appear in the sectors
 * read from there.
 */
using System.IO;
using System.Text;

namespace Tiny11Builder.Core;

public static class IsoStructure
{
    public static async Task ValidateAsync(Stream stream, CancellationToken token)
    {
        if (stream.Length < 34816 || stream.Length % 2048 != 0) throw new InvalidDataException("The file is not a valid ISO-sized image.");
        var descriptor = new byte[32768];
        stream.Position = 32768; var count = 0;
        while (count < descriptor.Length)
        {
            var read = await stream.ReadAsync(descriptor.AsMemory(count), token).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
        }
        // Signatures sit at byte 1 of each 2048-byte sector; a match rewinds the stream to 0.
        for (var offset = 1; offset + 5 <= count; offset += 2048)
        {
            var signature = Encoding.ASCII.GetString(descriptor, offset, 5);
            if (signature is "CD001" or "BEA01" or "NSR02" or "NSR03") { stream.Position = 0; return; }
        }
        throw new InvalidDataException("The file has no recognized ISO/UDF volume descriptor.");
    }
}
