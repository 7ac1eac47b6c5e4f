/*
 * Represents one build step in a progress list: its id, stage, state and a detail message, with
 * the state turned into a localized status text, an icon glyph and a screen-reader name. Changing
 * State or NotRun notifies bound views of all three derived properties. RefreshLanguage does the
 * same, plus Title, after the interface language changes. SetDetail stores both the full display
 * text and a shortened summary.
 */
using System;

namespace Tiny11Builder.App;

public sealed class BuildOperationChoice(string id, string title, string stage) : ObservableChoice
{
    /// <summary>
    /// Kept as English text and translated on each read through UiText.FromEnglish, so a language
    /// switch only needs a Title notification.
    /// </summary>
    private string title = title;
    /// <summary>
    /// Length limit passed to ErrorText.Summary when building Detail; FullDetail keeps the
    /// unshortened text.
    /// </summary>
    private const int DetailLimit = 360;
    private Tiny11Builder.Core.BuildOperationState state;
    private string detail = "";
    private bool notRun;

    public string Id { get; } = id;

    public string Title { get { return UiText.FromEnglish(title); } }

    public string Stage { get; } = stage;

    public string Detail
    {
        get => detail;
        // HasDetail is derived from Detail, so it is notified only when Set reports an actual
        // change.
        private set { if (Set(ref detail, value)) Notify(nameof(HasDetail)); }
    }

    public string FullDetail { get; private set; } = "";

    public bool HasDetail { get { return Detail.Length > 0; } }

    public bool NotRun
    {
        get => notRun;
        set { if (Set(ref notRun, value)) Refresh(); }
    }

    public Tiny11Builder.Core.BuildOperationState State
    {
        get => state;
        set { if (Set(ref state, value)) Refresh(); }
    }

    public string Status
    {
        get
        {
            // Any state not listed falls to the default case, which shows "not run" when NotRun is
            // set and "next" otherwise.
            return UiText.Get(State switch
            {
                Tiny11Builder.Core.BuildOperationState.Running => "Progress.InProgress",
                Tiny11Builder.Core.BuildOperationState.Completed => "Progress.Done",
                Tiny11Builder.Core.BuildOperationState.Skipped => "Progress.Skipped",
                Tiny11Builder.Core.BuildOperationState.Failed => "Progress.Failed",
                Tiny11Builder.Core.BuildOperationState.Cancelled => "Progress.Cancelled",
                _ => NotRun ? "Progress.NotRun" : "Common.Next"
            });
        }
    }

    public string Glyph
    {
        get
        {
            return State switch
            {
                Tiny11Builder.Core.BuildOperationState.Completed => "\uE73E",
                Tiny11Builder.Core.BuildOperationState.Failed => "\uE711",
                Tiny11Builder.Core.BuildOperationState.Running => "\uE895",
                Tiny11Builder.Core.BuildOperationState.Skipped => "\uE72A",
                Tiny11Builder.Core.BuildOperationState.Cancelled => "\uE711",
                _ => NotRun ? "\uE738" : "\uE823"
            };
        }
    }

    public string AutomationName { get { return Title + ", " + Status; } }

    /// <summary>
    /// Detail is derived from FullDetail, so FullDetail must be formatted first.
    /// </summary>
    public void SetDetail(string? text)
    {
        FullDetail = Tiny11Builder.Core.BuildProgressText.ForDisplay(text);
        Detail = ErrorText.Summary(FullDetail, DetailLimit);
    }
    public void RefreshLanguage()
    {
        Notify(nameof(Title));
        Refresh();
    }
    /// <summary>
    /// Status, Glyph and AutomationName all derive from State, NotRun or the language, so they are
    /// always notified together.
    /// </summary>
    private void Refresh() { Notify(nameof(Status)); Notify(nameof(Glyph)); Notify(nameof(AutomationName)); }
}
