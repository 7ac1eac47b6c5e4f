namespace Tiny11Builder.Core;

public sealed class ProcessRunner : IProcessRunner
{
    public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, Action<string>? output, CancellationToken cancellationToken, bool finishOnCancellation = true)
        => throw new NotImplementedException();
}
