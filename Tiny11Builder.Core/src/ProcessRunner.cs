using System.Diagnostics;
using System.Text;

namespace Tiny11Builder.Core;

public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// Runs the tool without a shell and returns its exit code and its stdout and stderr lines in
    /// arrival order. A token already cancelled starts nothing. A cancel during the run is left to
    /// the caller when finishOnCancellation is true: the tool finishes and its result is returned,
    /// so DISM is never stopped mid-operation. Otherwise the process tree is killed and
    /// OperationCanceledException is thrown.
    /// </summary>
    public async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string>? output, CancellationToken cancellationToken, bool finishOnCancellation = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The tools write in the OEM code page; a byte it does not map fails the run instead of
        // becoming U+FFFD.
        var encoding = ConsoleText.Strict(ConsoleText.SystemOem());
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = encoding, StandardErrorEncoding = encoding
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var text = new StringBuilder();
        // One lock keeps the two streams from calling the observer at the same time.
        void Line(string line)
        {
            lock (text)
            {
                text.AppendLine(line);
                output?.Invoke(line);
            }
        }
        var reading = Task.WhenAll(Pump(process.StandardOutput, Line), Pump(process.StandardError, Line));
        var killed = false;
        try
        {
            await process.WaitForExitAsync(finishOnCancellation ? CancellationToken.None : cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree goes, so no child process keeps the output pipes open.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            killed = true;
        }
        await reading.ConfigureAwait(false);
        if (killed) throw new OperationCanceledException(cancellationToken);
        return new(process.ExitCode, text.ToString());
    }

    private static async Task Pump(StreamReader reader, Action<string> line)
    {
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } text) line(text);
        }
        catch
        {
            // The rest is drained so the tool never blocks on a full pipe before the error is
            // reported.
            await reader.BaseStream.CopyToAsync(Stream.Null).ConfigureAwait(false);
            throw;
        }
    }
}
