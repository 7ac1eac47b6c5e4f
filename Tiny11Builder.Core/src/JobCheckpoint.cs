/*
 * Names the checkpoint and recipe files kept in a job folder; Exists only tests for the checkpoint
 * file.
 */
namespace Tiny11Builder.Core;

public static class JobCheckpoint
{
    public const string FileName = "checkpoint.json";
    public const string RecipeFileName = "recipe.json";
    public static bool Exists(string jobDirectory) => File.Exists(Path.Combine(jobDirectory, FileName));
}

public sealed class CheckpointedJobException(string message) : InvalidOperationException(message);
