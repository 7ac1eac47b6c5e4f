using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tiny11Builder.Core;

namespace Tiny11Builder.App;

/// <summary>
/// Base for the bindable choices; Set raises PropertyChanged only when the stored value actually
/// changes.
/// </summary>
public abstract class ObservableChoice : System.ComponentModel.INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values return false and raise nothing, so callers can chain extra notifications
        // only on a real change.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// For computed properties without a backing field, such as text that is looked up again on
    /// every read.
    /// </summary>
    protected void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
public sealed class OptionChoice : ObservableChoice
{
    /// <summary>
    /// These properties read UiText on every get, so re-raising them lets bindings pick up a new
    /// language.
    /// </summary>
    public void RefreshLanguage()
    {
        Notify(nameof(Title));
        Notify(nameof(Description));
        Notify(nameof(Category));
        Notify(nameof(TechnicalDetail));
    }
    private bool presetRemovesEdgeFiles, selected;
    public OptionChoice(CleanupOption option, bool presetRemovesEdgeFiles = false)
    {
        this.presetRemovesEdgeFiles = presetRemovesEdgeFiles;
        // Selection starts from the option's Balanced flag.
        selected = option.Balanced;
        Option = option;
    }
    public CleanupOption Option { get; }

    public string Title => UiText.GetOrEnglish("Option." + Option.Id + ".Title", Option.Title);
    /// <summary>
    /// With the preset flag set, only the "edge" option swaps its own description for the preset
    /// text.
    /// </summary>
    public string Description => presetRemovesEdgeFiles && Option.Id == "edge"
        ? UiText.Get("Preset.EdgePolicyWithFileRemoval")
        : UiText.GetOrEnglish("Option." + Option.Id + ".Description", Option.Description);
    public string Category => UiText.FromEnglish(Option.Category);
    /// <summary>
    /// Produces "Category · id · Kind", then one target per line; with no targets nothing follows
    /// the Kind.
    /// </summary>
    public string TechnicalDetail => $"{Category} · {Option.Id} · {Option.Kind}" +
        (Option.Targets.Length == 0 ? "" : "\n" + string.Join("\n", Option.Targets));
    public bool Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }
}
public sealed class ActionModeChoice(ExpertActionMode mode) : ObservableChoice
{
    public ExpertActionMode Mode { get; } = mode;
    public string Title => UiText.Get(Mode == ExpertActionMode.Remove ? "Common.Remove" : "Common.Disable");
    public void RefreshLanguage() => Notify(nameof(Title));
}

public sealed class InventoryChoice : ObservableChoice
{
    private bool selected;
    private int modeIndex;
    public InventoryChoice(ImageInventoryItem item)
    {
        Item = item;
        // Features and services start at index 1 (disable); every other kind can only be
        // removed, so it starts at 0.
        modeIndex = item.Kind is ImageItemKind.Feature or ImageItemKind.Service ? 1 : 0;
        // Order must match ModeIndex and Action: index 0 is Remove, index 1 is Disable.
        Modes = [new(ExpertActionMode.Remove), new(ExpertActionMode.Disable)];
    }
    public ImageInventoryItem Item { get; }
    public string Title => Item.Identity;
    public string Detail => UiText.GetOrEnglish("Kind." + Item.Kind, Item.Kind.ToString()) + " · " + Item.Detail;
    public string Risk => UiText.Get(Item.Protected ? "Inventory.Protected" : "Inventory.Application");
    public string ModeLabel => UiText.Format("Inventory.ActionFor", Title);
    public bool HasModes => Item.Kind is ImageItemKind.Feature or ImageItemKind.Service;
    public ActionModeChoice[] Modes { get; }
    public bool Selected { get => selected; set => Set(ref selected, value); }
    public int ModeIndex
    {
        get => modeIndex;
        // Any value other than 0 or 1 is dropped without notification, so ModeIndex always stays 0
        // or 1.
        set { if (value is 0 or 1) Set(ref modeIndex, value); }
    }
    public ExpertAction Action => new(Item.Kind, Item.Identity,
        ModeIndex == 0 ? ExpertActionMode.Remove : ExpertActionMode.Disable);
    public void RefreshLanguage()
    {
        Notify(nameof(Detail));
        Notify(nameof(Risk));
        Notify(nameof(ModeLabel));
        foreach (var mode in Modes) mode.RefreshLanguage();
    }
}

/// <summary>
/// Stages is indexed by BuildProgressText.Phase, so its order and count must match that mapping.
/// </summary>
public sealed class BuildStageBoard
{
    public BuildStageChoice[] Stages { get; } =
    [
        new("Prepare media", "\uE8B7"), new("Export and mount", "\uE7C5"), new("Updates and removals", "\uE74D"),
        new("Commit image", "\uE74E"), new("Compress image", "\uE8B9"), new("Create ISO", "\uE958"), new("Verify output", "\uE73E"),
    ];
    public int Apply(BuildProgress progress)
    {
        int phase = BuildProgressText.Phase(progress.Stage);
        // Progress without an operation id is not routed, but its phase is still returned; a
        // negative phase touches no stage.
        if (phase >= 0 && progress.OperationId is not null) Stages[phase].Apply(progress);
        return phase;
    }
    public void RefreshLanguage()
    {
        foreach (var stage in Stages) stage.RefreshLanguage();
    }
    public void Reset() { foreach (var stage in Stages) stage.Reset(); }
    public void Stop(bool cancelled)
    {
        foreach (var stage in Stages) stage.Stop(cancelled);
    }
    public void Complete() { foreach (var stage in Stages) stage.Complete(); }
    public void MarkEarlierPhasesDone()
    {
        // Stages before the last one holding operations are marked done earlier; with none holding
        // any, the index is -1 and nothing is marked.
        int lastStarted = Array.FindLastIndex(Stages, stage => stage.Operations.Count > 0);
        for (int index = 0; index < lastStarted; index++) Stages[index].MarkDoneEarlier();
    }
}
/// <summary>One phase header plus its child operations.</summary>
public sealed class BuildStageChoice : ObservableChoice
{
    /// <summary>
    /// Ids with this prefix are the phase's own header entry; all other ids are child items.
    /// </summary>
    private const string StagePrefix = "stage:";
    private string englishTitle, status;
    private bool expanded, halted, doneEarlier;
    public BuildStageChoice(string title, string glyph)
    {
        englishTitle = title;
        Glyph = glyph;
        status = "Waiting";
        Operations = [];
    }
    public string Title => UiText.FromEnglish(englishTitle);
    public string Glyph { get; }
    public bool IsComplete { get; private set; }
    public string Status
    {
        get => UiText.FromEnglish(status);
        set { if (Set(ref status, value)) Notify(nameof(AutomationName)); }
    }
    public string AutomationName => Title + ", " + Status;
    public bool Expanded { get => expanded; set => Set(ref expanded, value); }
    public ObservableCollection<BuildOperationChoice> Operations { get; }
    private readonly Dictionary<string, BuildOperationChoice> lookup = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StageTally> tallies = new(StringComparer.Ordinal);
    /// <summary>
    /// Indexing Items by (int)state requires BuildOperationState values to run from 0 to StateCount
    /// - 1.
    /// </summary>
    private static readonly int StateCount = Enum.GetValues<BuildOperationState>().Length;   // BuildOperationState members
    private sealed class StageTally
    {
        public readonly int[] Items = new int[StateCount];
        public int ItemTotal;
        public BuildOperationState? Own;
    }
    public void Reset()
    {
        lookup.Clear();
        tallies.Clear();
        Operations.Clear();
        halted = doneEarlier = IsComplete = false;
        Status = UiText.Get("Progress.Waiting");
        Expanded = false;
    }
    public void Apply(BuildProgress progress)
    {
        if (progress.OperationId is not string id) return;
        bool header = id.StartsWith(StagePrefix, StringComparison.Ordinal);
        if (!lookup.TryGetValue(id, out var item))
        {
            item = new(id, progress.Message, progress.Stage);
            lookup[id] = item;
            // New work arriving clears the done-earlier state.
            doneEarlier = false;
            // Child work stays with its DISM phase even when it starts after the phase's success marker.
            Operations.Insert(header ? Operations.Count : InsertIndex(progress.Stage), item);
            if (!tallies.TryGetValue(progress.Stage, out var stageTally)) tallies[progress.Stage] = stageTally = new();
            // Headers are tracked only in Own; a new child counts as Pending in ItemTotal until a
            // state arrives.
            if (header) stageTally.Own = BuildOperationState.Pending;
            else { stageTally.Items[(int)BuildOperationState.Pending]++; stageTally.ItemTotal++; }
        }
        // The tally comes from the item's first stage, so later messages carrying another stage
        // still update the original counts.
        var tally = tallies[item.Stage];
        // Only real transitions move a count from the old state to the new one, keeping Items
        // summing to ItemTotal.
        if (progress.State is BuildOperationState state && state != item.State)
        {
            var stateBefore = item.State;
            item.State = state;
            if (header) tally.Own = state;
            else { tally.Items[(int)stateBefore]--; tally.Items[(int)state]++; }
        }
        // Detail is kept only alongside a terminal state.
        if (progress.Detail is not null && progress.State is BuildOperationState.Completed or BuildOperationState.Skipped or BuildOperationState.Failed or BuildOperationState.Cancelled)
            item.SetDetail(progress.Detail);
        RefreshStatus();
    }
    public double Fraction(BuildProgress progress)
    {
        // Without tracked children the header alone decides: success is 1, otherwise Percent (null
        // as 0) clamped to 0-100, then scaled.
        if (!tallies.TryGetValue(progress.Stage, out var tally) || tally.ItemTotal == 0)
            return progress.State is BuildOperationState.Completed ? 1 : Math.Clamp(progress.Percent ?? 0, 0, 100) / 100;
        var items = tally.Items;
        double resolved = items[(int)BuildOperationState.Completed] + items[(int)BuildOperationState.Skipped];
        // Percent counts only for messages without a state; a header's percent is weighted by its
        // running children. Example: 10 items, 4 done, header at 50% with 2 running gives (4 + 0.5
        // × 2) / 10 = 0.5.
        double running = progress.State is null
            ? Math.Clamp(progress.Percent ?? 0, 0, 100) / 100 * (progress.OperationId?.StartsWith(StagePrefix, StringComparison.Ordinal) == true ? items[(int)BuildOperationState.Running] : 1)
            : 0;
        return Math.Clamp((resolved + running) / tally.ItemTotal, 0, 1);
    }
    /// <summary>Stop marks the interrupted child failed, or cancelled when the cancel button caused it.
    /// Pending children stay **not run**, so skipped work is not reported as finished.</summary>
    public void Stop(bool cancelled)
    {
        // A stage that never started keeps its waiting status.
        if (Operations.Count == 0) return;
        halted = true;
        foreach (var item in Operations.Where(op => op.State == BuildOperationState.Running).ToArray())
            Apply(new(item.Stage, item.Title, null, item.Id, cancelled ? BuildOperationState.Cancelled : BuildOperationState.Failed, null));
        // Pending counts stay as they are; halted makes RefreshStatus word them as not run.
        foreach (var waiting in Operations.Where(op => op.State == BuildOperationState.Pending)) waiting.NotRun = true;
        RefreshStatus();
    }
    public void Complete()
    {
        IsComplete = true;
        Status = UiText.Get(doneEarlier ? "Progress.DoneEarlier" : "Progress.Complete");
    }
    public void RefreshLanguage()
    {
        Notify(nameof(Title));
        foreach (var operation in Operations) operation.RefreshLanguage();
        // Complete is re-run only to fetch the completed text in the new language.
        if (doneEarlier || IsComplete) Complete();
        else if (Operations.Count == 0) Status = UiText.Get("Progress.Waiting");
        else RefreshStatus();
    }
    public void MarkDoneEarlier()
    {
        // A stage that received operations keeps its own status.
        if (Operations.Count > 0) return;
        doneEarlier = IsComplete = true;
        Status = UiText.Get("Progress.DoneEarlier");
    }
    /// <summary>Child progress appears only after DISM announces the phase. Keep it contiguously
    /// within that phase instead of appending it after a later success marker.</summary>
    private int InsertIndex(string stage)
    {
        // Scans from the end so a child lands right after the last entry of its stage, or at the
        // end if none.
        for (int index = Operations.Count - 1; index >= 0; index--)
            if (Operations[index].Stage == stage) return index + 1;
        return Operations.Count;
    }
    private void RefreshStatus()
    {
        int failed = 0, cancelled = 0, done = 0, pending = 0;
        bool running = false;
        void Add(BuildOperationState state, int count)
        {
            switch (state)
            {
                case BuildOperationState.Failed: failed += count; break;
                case BuildOperationState.Cancelled: cancelled += count; break;
                case BuildOperationState.Running: running = true; break;
                case BuildOperationState.Completed or BuildOperationState.Skipped: done += count; break;
                default: pending += count; break;
            }
        }
        // A header-only stage counts its header as one item; otherwise the header adds running, or
        // a failure or cancel that no child already reports.
        foreach (var stage in tallies.Values)
            if (stage.ItemTotal == 0)
            {
                if (stage.Own is BuildOperationState state) Add(state, 1);
            }
            else
            {
                for (int index = 0; index < stage.Items.Length; index++)
                    if (stage.Items[index] > 0) Add((BuildOperationState)index, stage.Items[index]);
                if (stage.Own is BuildOperationState.Running) running = true;
                if (stage.Own is BuildOperationState.Failed && stage.Items[(int)BuildOperationState.Failed] == 0) failed++;
                if (stage.Own is BuildOperationState.Cancelled && stage.Items[(int)BuildOperationState.Cancelled] == 0) cancelled++;
            }
        // Empty when nothing remains; after a halt the remainder is described as not run,
        // otherwise as next.
        string notYet = pending == 0 ? "" : UiText.Format(halted ? "Progress.NotRunCount" : "Progress.NextCount", pending);
        IsComplete = failed == 0 && cancelled == 0 && !running && pending == 0;
        // Order: failure, cancellation, running, stopped, finished.
        Status = failed > 0
            ? UiText.Format("Progress.FailureSummary", failed == 1 ? UiText.Format("Progress.FailedItem", ErrorText.Clip(FirstFailedTitle(), 48)) : UiText.Format("Progress.FailedCount", failed), done, notYet)
            : cancelled > 0 ? UiText.Format("Progress.CancelledSummary", done, notYet) : running ? UiText.Format("Progress.RunningSummary", done, notYet)
            : pending > 0 ? (halted && done == 0 ? UiText.Get("Progress.NotRun") : UiText.Format("Progress.DoneSummary", done, notYet))
            : UiText.Get("Progress.Complete");
    }
    private string FirstFailedTitle()
    {
        // A failed child's title is preferred over the phase header's.
        var failed = Operations.FirstOrDefault(o => o.State == BuildOperationState.Failed && !o.Id.StartsWith(StagePrefix, StringComparison.Ordinal))
                     ?? Operations.First(o => o.State == BuildOperationState.Failed);
        return failed.Title;
    }
}
