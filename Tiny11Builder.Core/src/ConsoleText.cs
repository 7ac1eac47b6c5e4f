using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Tiny11Builder.Core;

/// <summary>
/// Decodes the output of native console tools (oscdimg, dism, and friends). They write in the
/// machine's OEM code page, so reading that output as UTF-8 would mangle non-ASCII characters.
/// A code page that is not available raises a NotSupportedException.
/// </summary>
internal static class ConsoleText
{
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern uint GetOEMCP();

    /// <summary>The machine's OEM (console) code page on Windows, UTF-8 elsewhere.</summary>
    public static Encoding SystemOem()
    {
        // GetOEMCP is a Kernel32 export, so on a non-Windows host it would surface as a
        // DllNotFoundException instead of a graceful UTF-8.
        if (!OperatingSystem.IsWindows())
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        // checked makes a value above int.MaxValue throw OverflowException instead of wrapping to
        // a negative code page.
        return ForCodePage(checked((int)GetOEMCP()));
    }

    public static Encoding ForCodePage(int codePage)
    {
        // UTF-8 is returned directly, without a byte order mark.
        if (codePage == 65001)
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        try
        {
            // The provider returns null for code pages built into .NET, such as UTF-16 or Latin-1,
            // so those come from Encoding.GetEncoding. Asking the provider directly means no
            // RegisterProvider call is needed.
            return CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? Encoding.GetEncoding(codePage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            throw new NotSupportedException($"Code page {codePage} is not available, so the output of Windows tools cannot be decoded reliably.", ex);
        }
    }

    /// <summary>
    /// Returns a copy of the encoding whose decoder throws on a byte the code page does not
    /// map, instead of substituting U+FFFD.
    /// </summary>
    public static Encoding Strict(Encoding encoding)
    {
        var strict = (Encoding)encoding.Clone();
        // Encodings from GetEncoding are read-only, so setting the fallback needs the writable
        // clone.
        strict.DecoderFallback = DecoderFallback.ExceptionFallback;
        return strict;
    }
}
