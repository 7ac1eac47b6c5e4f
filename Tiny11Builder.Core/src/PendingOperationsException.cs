/*
 * Carries an InvalidOperationException message, an optional inner error and a read-only list of
 * evidence strings.
 */
namespace Tiny11Builder.Core;

internal sealed class PendingOperationsException : InvalidOperationException
{
    public PendingOperationsException(string message, IReadOnlyList<string> evidence, Exception? inner = null)
        : base(message, inner)
    {
        Evidence = evidence;
    }

    public IReadOnlyList<string> Evidence { get; }
}
