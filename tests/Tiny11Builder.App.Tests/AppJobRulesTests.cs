/*
 * Checks the app's job rules without a window: which step the rail lets the user open, how the
 * update package list is edited, how the cancel prompt follows a run to its end, what a folder
 * needs before it can be resumed, how a saved recipe merges with the page, and which inventory
 * actions are offered. The resume and recipe tests write their files into a temporary folder, and
 * Dispose deletes it with everything in it.
 */
using Tiny11Builder.App;
using Tiny11Builder.Core;

namespace Tiny11Builder.App.Tests;

public sealed class AppJobRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a folder of its own.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("tiny11-app-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Columns run target, current step, furthest reached, image supported, expert accepted, busy,
    /// completed, modal, expected. The last row allows step 3 from step 2 with 2 reached, one past
    /// the furthest, while the row with target 4 and 2 reached is refused.
    /// </summary>
    [Theory]
    [InlineData(1, 2, 2, false, false, false, true, false, true)]   // back, even after a finished build
    [InlineData(3, 2, 4, true, true, true, false, false, false)]    // nothing moves while busy
    [InlineData(3, 2, 4, true, true, false, false, true, false)]    // nor under a dialog
    [InlineData(5, 4, 5, true, true, false, true, false, false)]    // a finished build is not entered again
    [InlineData(4, 1, 2, true, true, false, false, false, false)]   // at most one step past the furthest reached
    [InlineData(2, 1, 1, false, true, false, false, false, false)]  // removals need a supported image
    [InlineData(3, 2, 2, true, false, false, false, false, false)]  // settings need the expert risks accepted
    [InlineData(3, 2, 2, true, true, false, false, false, true)]
    public void StepRailSelection(int target, int step, int reached, bool image, bool expert, bool busy, bool completed, bool modal, bool allowed) =>
        Assert.Equal(allowed, StepNavigation.CanSelect(target, step, reached, image, expert, busy, completed, modal));

    [Fact]
    public void UpdatePackagesMoveAndRemoveOnlyInsideTheList()
    {
        var packages = new UpdatePackageSelection();
        packages.Replace(["a.msu", "b.msu", "c.cab"]);
        // The second argument is an offset: moving index 0 back or index 2 forward would leave the
        // list, while Move(0, 1) swaps the first two into b, a, c.
        Assert.False(packages.Move(0, -1));
        Assert.False(packages.Move(2, 1));
        Assert.True(packages.Move(0, 1));
        // Index 3 is past the end of three items; removing index 2 drops c.cab and Add appends,
        // leaving b, a, d.
        Assert.False(packages.Remove(3));
        Assert.True(packages.Remove(2));
        packages.Add("d.msu");
        Assert.Equal(["b.msu", "a.msu", "d.msu"], packages.Paths);
    }

    [Fact]
    public void ConfirmedCancelStopsTheRunOnceAndEndsOnItsOutcome()
    {
        var run = new OperationRun(OperationKind.Build);
        // A run has at most one open flow, so a second TryBegin returns null.
        var flow = CancellationFlow.TryBegin(run)!;
        Assert.Null(CancellationFlow.TryBegin(run));
        Assert.True(flow.Confirm());
        Assert.True(run.Token.IsCancellationRequested);
        // While cleanup runs the prompt cannot close, and a second cancel request on the run is
        // answered as already made.
        Assert.Equal((CancelStage.Cancelling, false), (flow.Stage, flow.CanClose));
        Assert.Equal(CancelRequest.AlreadyRequested, run.RequestCancel());
        // Cleanup is reported as running steps, and its phases only move forward.
        flow.Observe(new BuildProgress("Cancel cleanup", "Saving logs", null, "cancel:logs", BuildOperationState.Running));
        // The mount phase arrives after the logs phase yet leaves the status on Saving logs, so it
        // ranks earlier in the cleanup order.
        flow.Observe(new BuildProgress("Cancel cleanup", "Discarding", null, "cancel:mount", BuildOperationState.Running));
        Assert.Equal(UiText.FromEnglish("Saving logs"), flow.View.Status);
        // An error-level outcome with a folder ends the flow in the error tone with a link to the
        // logs; the run is settled before the flow is told.
        run.Record(OperationEnd.From(new OperationOutcome(OperationKind.Build, true, "Build cancelled.", "Kept.", NoticeLevel.Error, folder, "trace", true)));
        run.Settle();
        flow.RunSettled();
        Assert.Equal((CancelStage.Ended, CancelTone.Error, CancelLink.OpenLogs), (flow.Stage, flow.View.Tone, flow.View.Link));
        Assert.Equal(CancelRequest.Settled, run.RequestCancel());
    }

    [Fact]
    public void ARunSettledBeforeThePromptEndsAtOnceAsFinished()
    {
        var run = new OperationRun(OperationKind.Inventory);
        run.Record(OperationEnd.Succeeded(OperationKind.Inventory));
        run.Settle();
        var flow = CancellationFlow.TryBegin(run)!;
        // With the run already settled Confirm has nothing to cancel and returns false, and the
        // flow ends in the done tone with no link.
        Assert.False(flow.Confirm());
        Assert.Equal((CancelStage.Ended, CancelTone.Done, CancelLink.None), (flow.Stage, flow.View.Tone, flow.View.Link));
        // Closing frees the run's one flow, so a new prompt can start for it.
        flow.Close();
        Assert.NotNull(CancellationFlow.TryBegin(run));
    }

    [Fact]
    public void ResumeNeedsTheJobFileItsCheckpointAndItsRecipe()
    {
        string job = Path.Combine(folder, ResumeSupport.JobFileName);
        // The predicate is asked with the job's directory whether a checkpoint exists; a file
        // other than the job file is refused even when it answers yes.
        Assert.NotNull(ResumeSupport.Inspect(Path.Combine(folder, "recipe.json"), _ => true).Problem);
        Assert.Equal(ResumeSupport.NoCheckpoint, ResumeSupport.Inspect(job, _ => false).Problem);
        // Without a recipe file beside the job file a problem is still reported; once one is
        // written, the candidate carries the folder and that recipe's output path.
        Assert.NotNull(ResumeSupport.Inspect(job, _ => true).Problem);
        new BuildRecipe { OutputPath = @"C:\out\tiny11.iso" }.Write(Path.Combine(folder, JobCheckpoint.RecipeFileName));
        ResumeCandidate candidate = ResumeSupport.Inspect(job, directory => directory == folder);
        Assert.Equal((null, folder, @"C:\out\tiny11.iso"), (candidate.Problem, candidate.JobDirectory, candidate.Recipe?.OutputPath));
    }

    [Fact]
    public void ALoadedRecipeKeepsItsChoicesAndTakesMissingPathsFromThePage()
    {
        string path = Path.Combine(folder, "saved.json");
        new BuildRecipe { SelectedOptions = ["teams"], ImageIndex = 3, OutputPath = "mine.iso" }.Write(path);
        BuildRecipe current = new() { SourcePath = "win11.iso", WorkspacePath = "work", OutputPath = "page.iso", ImageIndex = 6 };
        // The saved output path stays, but source, workspace and image index come from the page
        // (6, not the saved 3), and Mode is Custom only when useCustom is set.
        BuildRecipe loaded = RecipeSelection.BindPaths(RecipeSelection.Read(path, useCustom: true), current);
        Assert.Equal((BuildMode.Custom, "win11.iso", "work", "mine.iso", 6), (loaded.Mode, loaded.SourcePath, loaded.WorkspacePath, loaded.OutputPath, loaded.ImageIndex));
        Assert.Null(RecipeSelection.Read(path, useCustom: false).Mode);
        // The first three catalog options start selected, and ApplyGroups leaves only the one with
        // Id teams selected, so all three end unselected if teams is not among them.
        var choices = CleanupCatalog.Options.Take(3).Select(option => new OptionChoice(option) { Selected = true }).ToArray();
        RecipeSelection.ApplyGroups(choices, loaded.SelectedOptions);
        Assert.Equal(choices.Select(choice => choice.Option.Id == "teams"), choices.Select(choice => choice.Selected));
    }

    [Fact]
    public void EveryInventoryActionOfferedIsValidAndLabelledForWhatItDoes()
    {
        Assert.Equal((UiText.Get("Common.Remove"), UiText.Get("Common.Disable")),
            (new ActionModeChoice(ExpertActionMode.Remove).Title, new ActionModeChoice(ExpertActionMode.Disable).Title));
        foreach (ImageItemKind kind in Enum.GetValues<ImageItemKind>())
        {
            var choice = new InventoryChoice(new ImageInventoryItem(kind, kind == ImageItemKind.FilePayload ? @"Windows\Web\Wallpaper" : "Sample.Item", "", false));
            // ValidateOptions throwing fails the test, so each kind's default action must pass
            // validation with the expert risks accepted.
            new BuildRecipe { ExpertAcknowledged = true, ExpertActions = [choice.Action] }.ValidateOptions();
            Assert.Equal(choice.Modes[choice.ModeIndex].Mode, choice.Action.Mode);
            // A kind offering a choice of action must accept the other one too.
            if (!choice.HasModes) continue;
            // The flip assumes a kind with modes offers exactly two, at indexes 0 and 1.
            choice.ModeIndex = 1 - choice.ModeIndex;
            new BuildRecipe { ExpertAcknowledged = true, ExpertActions = [choice.Action] }.ValidateOptions();
        }
    }
}
