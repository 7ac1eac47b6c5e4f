/*
 * Declares the contracts the builder core relies on for running external processes, editing a
 * mounted image, opening install media and changing an offline registry. It also holds the enums
 * and string constants that classify image items, user options, pending and removal evidence,
 * setup progress and resume checkpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Tiny11Builder.Core;

public interface IProcessRunner
{
    /// <summary>
    /// The output sink is nullable, so a caller may run a process without receiving its output;
    /// finishOnCancellation defaults to true when omitted.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string>? output,
        CancellationToken cancellationToken,
        bool finishOnCancellation = true);
}

public interface IImageOperations
{
    IReadOnlyList<ImageInventoryItem> ReadNativeInventory(string mount);
    /// <summary>
    /// turboMode defaults to false here and on every other member that accepts it, so callers opt
    /// in explicitly.
    /// </summary>
    void ApplyNativeActions(string mount, IReadOnlyList<ExpertAction> actions, Action<string> log, bool turboMode = false);
    void RemoveOriginalFiles(string mount, string architecture, IReadOnlyList<string> options, Action<string> log, bool turboMode = false);
    void TrimCore(string mount, string architecture, Action<string> log, CancellationToken token, bool turboMode = false);
    IReadOnlyList<ImageCleanupResult> CleanRedundantData(string mount, Action<string> log, CancellationToken token);
}

/// <summary>
/// Extends IDisposable, so whoever opens media must dispose it once RootPath is no longer needed.
/// </summary>
public interface IMediaSource : IDisposable
{
    string RootPath { get; }
}

public interface IMediaSourceFactory
{
    IMediaSource Open(string path);
}

public interface IOfflineRegistry
{
    void Apply(string mountDirectory, BuildRecipe recipe, Action<string> log);
    void ApplySetupBypass(string mountDirectory, Action<string> log);
}

public enum PolicyHive
{
    Software,
    DefaultUser,
    System,
}

public enum ImageItemKind
{
    ProvisionedApp,
    SystemApp,
    Feature,
    Capability,
    Package,
    Service,
    ComponentPayload,
    FilePayload,
}

public enum OptionKind
{
    App,
    Feature,
    Capability,
    Policy,
    File,
}

public enum PendingState
{
    Clear,
    Pending,
    Unknown,
}

public enum RemovalProof
{
    Absent,
    Pending,
    Present,
    Unknown,
}

internal static class SetupProgress
{
    /// <summary>
    /// These are fixed lowercase strings rather than enum members, so any code matching them must
    /// use exactly the same text.
    /// </summary>
    public const string NotRequired = "not-required";
    public const string Pending = "pending";
    public const string Applied = "applied";
    public const string Replacing = "replacing";
}

internal static class ResumePhase
{
    public const string Committed = "committed";
    public const string Compressed = "compressed";
}
