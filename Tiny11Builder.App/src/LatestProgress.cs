namespace Tiny11Builder.App;

/// <summary>
/// A progress sink that keeps only the most recent report; the consumer takes it when it is ready.
/// </summary>
internal sealed class LatestProgress<T> : IProgress<T> where T : class
{
    private T? latest;

    /// <summary>
    /// A newer report overwrites one not yet taken, so intermediate reports are lost.
    /// </summary>
    public void Report(T value) => Interlocked.Exchange(ref latest, value);

    public bool TryTake(out T? value)
    {
        // Taking and clearing are one atomic step, so each report is taken at most once.
        value = Interlocked.Exchange(ref latest, null);
        return value is not null;
    }
}
