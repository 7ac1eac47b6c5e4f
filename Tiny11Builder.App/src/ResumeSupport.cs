using System.Text;
using System.Text.Json;
using Tiny11Builder.Core;

namespace Tiny11Builder.App;

/// <summary>
/// What a job.json tells us before anything is changed: where it points and whether it describes a build
/// that kept a checkpoint. <see cref="Problem"/> is the exact customer-facing reason when it is not usable.
/// </summary>
internal sealed record ResumeCandidate(string JobFile, string JobDirectory, BuildRecipe? Recipe, string? Problem);

/// <summary>
/// The pure parts of resuming a built image. Resume itself is the same build from ISO selection onwards,
/// so everything here is shared with Build rather than re-described.
/// </summary>
internal static class ResumeSupport
{
    public const string JobFileName = "job.json";

    /// <summary>Said whenever saved progress is absent, on both the file route and the folder route, so
    /// one old build is never offered two different explanations depending on how it was pointed at.</summary>
    public static string NoCheckpoint => UiText.FromEnglish(
        "This build has no saved progress to resume. It was started before progress was saved, or it stopped before its image was saved, so it can't be continued. Nothing was changed, and its logs and files are kept.");

    /// <summary>
    /// Reads a job.json without touching the machine, so a wrong file is explained before anything runs.
    /// Checked in turn: the path, the file name, the checkpoint, and the saved recipe's presence and contents.
    /// </summary>
    public static ResumeCandidate Inspect(string jobFile, Func<string, bool> hasCheckpoint, string recipeFileName = JobCheckpoint.RecipeFileName)
    {
        string file, directory;
        try
        {
            // A relative path resolves against the current directory. Malformed paths throw and
            // are answered just below.
            file = Path.GetFullPath(jobFile);
            directory = Path.GetDirectoryName(file) ?? "";
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // The original text is returned because no full path could be formed.
            return new(jobFile, "", null, UiText.FromEnglish("That is not a valid job file path."));
        }

        // The name is compared case-insensitively, so JOB.JSON is accepted.
        if (!Path.GetFileName(file).Equals(JobFileName, StringComparison.OrdinalIgnoreCase))
            return new(file, directory, null, UiText.FromEnglish(
                "Choose the job.json file inside the build's tiny11-… folder."));
        // The checkpoint is checked before the recipe, so a build without saved progress always
        // gets the NoCheckpoint sentence, even when its recipe is also missing.
        if (!hasCheckpoint(directory))
            return new(file, directory, null, NoCheckpoint);

        var recipePath = Path.Combine(directory, recipeFileName);
        if (!File.Exists(recipePath))
            return new(file, directory, null, UiText.FromEnglish("This job's saved recipe is missing, so it can't be resumed."));

        try
        {
            // Recipe is non-null only on this path, where Problem is null.
            return new(file, directory, BuildRecipe.Read(recipePath), null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Only these read failures become a Problem. Any other exception propagates to the
            // caller.
            return new(file, directory, null, UiText.FromEnglish("This job's saved recipe could not be read. ") + ErrorText.Reason(error));
        }
    }

    /// <summary>The resume screen's account of a saved build: output, mode, compression, update packages,
    /// and the warnings that apply to its frozen choices.</summary>
    public static string Describe(BuildRecipe recipe)
    {
        // A custom selection is labelled Core or Custom by the recipe's flavour.
        var flavor = CleanupCatalog.ModeForRecipe(recipe) switch
        {
            BuildMode.Tiny11 => "Tiny11",
            BuildMode.Tiny11Core => "Tiny11 Core",
            _ => UiText.Get(recipe.Flavor == BuildFlavor.Core ? "Resume.CustomCore" : "Mode.Custom")
        };
        // Any compression other than Recovery or Maximum is shown as Fast.
        var compression = recipe.Compression switch
        {
            Compression.Recovery => "Compression.Recovery",
            Compression.Maximum => "Compression.Maximum",
            _ => "Compression.Fast"
        };

        var text = new StringBuilder();
        text.AppendLine(UiText.Format("Resume.Output", recipe.OutputPath));
        text.AppendLine(UiText.Format("Resume.Mode", flavor, recipe.SelectedOptions.Length, recipe.ExpertActions.Length));
        text.AppendLine(UiText.Format("Resume.Compression", UiText.Get(compression)));
        text.AppendLine(UiText.Format("Updates.ReviewCount", recipe.UpdatePackages.Length));
        foreach (var path in recipe.UpdatePackages)
            text.AppendLine("  " + Path.GetFileName(path));

        text.AppendLine();
        text.AppendLine(UiText.Get("Resume.FrozenChoices"));

        if (recipe.Flavor == BuildFlavor.Core)
            text.AppendLine(UiText.Get("Resume.CoreWarning"));

        if (SetupLabels.Legacy(recipe) is { } setupLegacy)
            text.AppendLine(setupLegacy + ".");

        if (recipe.ExpertActions.Length != 0)
            text.AppendLine(UiText.Get("Resume.ExpertWarning"));

        text.AppendLine();
        // Append, not AppendLine, so the text ends without a trailing newline.
        text.Append(UiText.Get("Resume.ProgressVerified"));
        return text.ToString();
    }
}
