namespace Tiny11Builder.Core;

internal sealed class OfflineDataCleaner
{
    public IReadOnlyList<ImageCleanupResult> Clean(string mount, Action<string> log, CancellationToken token) => throw new NotImplementedException();
}
