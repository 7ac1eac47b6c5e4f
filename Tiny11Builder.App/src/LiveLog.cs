namespace Tiny11Builder.App;

/// <summary>
/// The bounded history behind "Show technical log": the newest lines up to a capacity, rendered on demand.
/// </summary>
internal sealed class LiveLog
{
    private readonly int capacity;
    private readonly Queue<string> lines;

    public LiveLog(int capacity = 250)
    {
        // A capacity of zero or less makes Add keep no lines.
        this.capacity = capacity;
        lines = new Queue<string>();
    }

    /// <summary>True while new lines have arrived since the last render — a parked tab renders once, on
    /// return, instead of after every line that arrived while it was away.</summary>
    public bool Dirty { get; private set; }

    public int Count => lines.Count;

    public void Add(string line)
    {
        // When a line pushes the count over capacity, the oldest is dropped. With 250, the 251st
        // line evicts the first.
        lines.Enqueue(line);
        while (lines.Count > capacity) lines.Dequeue();
        // Dirty is set even if the line was evicted immediately.
        Dirty = true;
    }

    /// <summary>Empties the history; the next render shows it empty.</summary>
    public void Clear()
    {
        lines.Clear();
        // Marked dirty so the next render replaces stale text with an empty view.
        Dirty = true;
    }

    /// <summary>
    /// Renders the history when something arrived since the last render and it may be shown: forced, or
    /// visible while the customer is not reading (selecting) it.
    /// </summary>
    public bool TryRender(bool visible, bool reading, bool force, out string text)
    {
        text = "";
        // force overrides visibility and selection but not Dirty. With nothing new, even a forced
        // render returns false.
        if (!Dirty || (!force && (!visible || reading))) return false;

        text = string.Join(Environment.NewLine, lines);
        // Cleared only when text is actually produced.
        Dirty = false;
        return true;
    }
}
