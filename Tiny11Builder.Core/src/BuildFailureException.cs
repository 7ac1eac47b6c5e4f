namespace Tiny11Builder.Core;

public sealed class BuildFailureException : Exception
{
    public BuildFailureException(string message, string workDirectory, Exception inner, bool? isCancellation = null, bool recoveryRequired = false)
        : base(message, inner)
    {
        WorkDirectory = workDirectory;
        // An explicit isCancellation overrides detection from the inner exception.
        IsCancellation = isCancellation ?? IsCancellationCause(inner);
        RecoveryRequired = recoveryRequired;
    }

    public string WorkDirectory { get; }
    public bool IsCancellation { get; }
    public bool RecoveryRequired { get; }

    /// <summary>True when the terminal error a build produced is a user cancellation rather than a failure.</summary>
    /// <remarks>An AggregateException counts as a cancellation when its first inner exception does.</remarks>
    internal static bool IsCancellationCause(Exception error) => error switch
    {
        OperationCanceledException => true,
        AggregateException { InnerExceptions.Count: > 0 } aggregate => IsCancellationCause(aggregate.InnerExceptions[0]),
        _ => false
    };
}
