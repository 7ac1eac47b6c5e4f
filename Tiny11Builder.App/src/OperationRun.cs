using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tiny11Builder.App;

/// <summary>
/// One background operation, with its own cancellation token source.
/// </summary>
internal sealed class OperationRun
{
    private readonly CancellationTokenSource source;

    /// <summary>
    /// Shared by all runs. Interlocked.Increment gives runs built at the same time distinct Ids,
    /// starting at 1.
    /// </summary>
    private static long counter;
    private readonly object gate = new();
    /// <summary>
    /// Continuations are kept off the thread calling Settle, so awaiters of Settled do not run
    /// inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool requested;
    private bool done;
    private bool promptOpen;
    private string warning = "";
    private OperationEnd? end;

    public OperationRun(OperationKind kind)
        : this(kind, new CancellationTokenSource())
    {
    }

    /// <summary>
    /// The run takes ownership of the given source. Only the first Settle disposes it.
    /// </summary>
    internal OperationRun(OperationKind kind, CancellationTokenSource source)
    {
        this.source = source;
        Kind = kind;
        Id = Interlocked.Increment(ref counter);
        // The token is captured here because reading source.Token throws once Settle has disposed
        // the source.
        Token = source.Token;
    }

    /// <summary>A per-run identity for the stale places, such as an old status bar's close, that must not touch a newer run.</summary>
    public long Id { get; }

    public OperationKind Kind { get; }
    public CancellationToken Token { get; }
    public Task Settled => settled.Task;

    public bool CancelRequested
    {
        get { lock (gate) return requested; }
    }

    public bool IsSettled
    {
        get { lock (gate) return done; }
    }

    public string Warning
    {
        get { lock (gate) return warning; }
    }

    /// <summary>The recorded outcome with the cancel and infrastructure warnings, never masquerading as success.</summary>
    public OperationEnd? End
    {
        get
        {
            lock (gate)
            {
                // This returns a copy, so the stored end stays unchanged and later warnings still
                // combine. For example, an end warning "A" and a run warning "B" give "A B".
                return end is null || warning.Length == 0
                    ? end
                    : end with { Warning = end.Warning.Length == 0 ? warning : end.Warning + " " + warning };
            }
        }
    }

    /// <summary>
    /// Requests cancellation and says what that means, rather than that cancellation happened.
    /// </summary>
    /// <remarks>
    /// Calling this twice cancels once; a repeated request is reported as already requested, and a request
    /// after the operation settled is reported as settled.
    /// </remarks>
    public CancelRequest RequestCancel()
    {
        lock (gate)
        {
            // This is checked before requested, so a run that was cancelled and then settled
            // reports Settled.
            if (done)
            {
                return CancelRequest.Settled;
            }
            if (requested)
            {
                return CancelRequest.AlreadyRequested;
            }
            // The flag is set under the lock, but Cancel runs outside it. Registered callbacks run
            // synchronously inside Cancel and would otherwise hold gate while they run.
            requested = true;
        }

        // Settle can dispose the source between the lock above and this call. requested stays true
        // either way.
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The operation settled between reading and cancelling; there is nothing left to ask to stop.
            return CancelRequest.Settled;
        }
        catch (AggregateException ex)
        {
            // A registered callback threw. The cancel did execute, so it is recorded as requested rather
            // than offered a second press.
            NoteWarning(UiText.FromEnglish("The cancel was sent, but a step that reacts to it failed: ") + ErrorText.Reason(ex));
        }
        return CancelRequest.Requested;
    }

    /// <summary>
    /// Records how the operation ended, without deciding what the user is told. The first outcome recorded wins.
    /// </summary>
    public void Record(OperationEnd outcome)
    {
        lock (gate)
        {
            // The first outcome wins. Settle's Unknown fallback also uses ??=, so a recorded
            // outcome is never replaced, and Record after Settle changes nothing.
            end ??= outcome;
        }
    }

    /// <summary>
    /// Adds what stands between an accepted operation and its answer, without replacing that answer.
    /// </summary>
    public void NoteWarning(string text)
    {
        lock (gate)
        {
            // A text already present is dropped, and so is one contained within an existing
            // warning. An empty text is never added, because every string contains it.
            if (!warning.Contains(text, StringComparison.Ordinal))
            {
                // For example, "A" and then "B" gives "A B".
                warning = warning.Length == 0 ? text : warning + " " + text;
            }
        }
    }

    /// <summary>
    /// Releases this run and wakes whoever is waiting for it to go, whatever the outcome.
    /// </summary>
    /// <remarks>
    /// Safe to call more than once; only the first call releases the token source. Disposal comes first
    /// and the wake-up last.
    /// </remarks>
    public void Settle()
    {
        lock (gate)
        {
            if (done)
            {
                return;
            }
            // This is set before disposal, so a RequestCancel that takes the lock after this point
            // returns Settled without touching the source.
            done = true;

            // Nothing should reach this with no outcome, but if something does, it must not be a green page
            // claiming the build finished.
            end ??= OperationEnd.Unknown(Kind);
        }

        try
        {
            source.Dispose();
        }
        catch (Exception ex)
        {
            // This can still run after done is set. End picks the text up because it reads warning
            // on every call.
            NoteWarning(UiText.FromEnglish("The cancel token could not be released: ") + ErrorText.Reason(ex));
        }
        finally
        {
            // Placed in finally so that waiters on Settled are released even when Dispose throws.
            settled.TrySetResult();
        }
    }

    /// <summary>
    /// Claims the right to raise this operation's safe-stop prompt, once, so that only one question is open
    /// at a time.
    /// </summary>
    internal bool TryOpenPrompt()
    {
        lock (gate)
        {
            if (promptOpen)
            {
                return false;
            }
            // Every true result must be paired with ClosePrompt. Otherwise this run can never
            // raise its prompt again.
            promptOpen = true;
            return true;
        }
    }

    /// <summary>Releases the claim taken by <see cref="TryOpenPrompt"/>.</summary>
    internal void ClosePrompt()
    {
        lock (gate)
        {
            promptOpen = false;
        }
    }
}
