/*
 * Runs real /bin/sh scripts through ProcessRunner to pin down line capture from both streams,
 * strict decoding, and the two cancellation behaviours. Shell hands the script to sh -c. Its
 * finish flag chooses whether a cancelled run waits for the tool to end or kills the process tree.
 */
using System.Diagnostics;
using System.Text;

namespace Tiny11Builder.Core.Tests;

public class ProcessRunnerTests
{
    private static Task<ProcessResult> Shell(string script, Action<string>? output, CancellationToken token, bool finish = true)
        => new ProcessRunner().RunAsync("/bin/sh", ["-c", script], output, token, finish);

    [Fact]
    public async Task CollectsBothStreamsLineByLineWithTheExitCode()
    {
        var lines = new List<string>();
        // stdout and stderr reach the callback on separate streams with no fixed order, so the
        // lines are sorted ordinally before comparing. "café" also checks that non-ASCII text
        // decodes.
        var result = await Shell("echo 'one two'; echo café >&2; exit 3", lines.Add, CancellationToken.None);
        Assert.Equal(3, result.ExitCode);
        Assert.Equal(["café", "one two"], lines.Order(StringComparer.Ordinal));
        Assert.Contains("one two", result.Output);
        Assert.Contains("café", result.Output);
    }

    [Fact]
    public async Task UndecodableOutputFailsInsteadOfBeingMangled()
        => await Assert.ThrowsAsync<DecoderFallbackException>(() => Shell(@"printf 'ok\n\377\n'", null, CancellationToken.None));

    [Fact]
    public async Task CancelledBeforeStartRunsNothing()
    {
        var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The token is cancelled before the call, so the missing marker file proves the shell
        // never started.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Shell($"touch '{marker}'", null, new CancellationToken(true)));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task FinishOnCancellationLetsTheToolCompleteAndReturnsItsResult()
    {
        // Cancellation fires while "sleep 1" is still running. With finish left true, the normal
        // exit code and output still come back.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var result = await Shell("sleep 1; echo finished", null, cancel.Token);
        Assert.True(cancel.IsCancellationRequested);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("finished", result.Output);
    }

    [Fact]
    public async Task KillsTheWholeTreeWhenNotAskedToFinish()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var clock = Stopwatch.StartNew();
        // The sleeping child holds the output pipe, so the run ends early only if it is killed too.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Shell("sleep 30; echo never", null, cancel.Token, finish: false));
        // The 15-second bound sits far below the 30-second sleep but leaves room for slow
        // machines.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15));
    }
}
