/*
 * An IOException that also carries the exit code and captured output of the command that failed.
 */
namespace Tiny11Builder.Core;

public sealed class DismCommandException(string message, int exitCode, string output) : IOException(message)
{
    public int ExitCode { get; } = exitCode;

    public string Output { get; } = output;
}
