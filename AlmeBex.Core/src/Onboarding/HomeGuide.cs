using System;
using System.Collections.Generic;

namespace AlmeBex.Core.Onboarding;

/// <summary>
/// The Home guide: a checklist of first tasks shown on the Home screen.
/// </summary>
public static class HomeGuide
{
    /// <summary>The Home guide checklist in order: import a book, hear it out, build a set,
    /// then ask Jas.</summary>
    public static IReadOnlyList<HomeChecklistStep> Steps { get; } = new[]
    {
        HomeChecklistStep.ImportBook,
        HomeChecklistStep.HearItOut,
        HomeChecklistStep.BuildASet,
        HomeChecklistStep.AskJas,
    };

    /// <summary>How long a verified completion is announced before the step is reported done.</summary>
    public static readonly TimeSpan ContinueWindow = TimeSpan.FromSeconds(6);

    /// <summary>One week, the quiet period applied to old progress.</summary>
    public static readonly TimeSpan Week = TimeSpan.FromDays(7);

    /// <summary>The Home guide telemetry event; its action is one of <see cref="Actions"/>.</summary>
    public const string TelemetryEvent = "onboarding.home";

    /// <summary>The action vocabulary of the Home guide telemetry event.</summary>
    public static class Actions
    {
        /// <summary>The guide section rendered.</summary>
        public const string Viewed = "viewed";

        /// <summary>The walkthrough video was opened.</summary>
        public const string VideoOpened = "video_opened";

        /// <summary>An item completed.</summary>
        public const string StepDone = "step_done";

        /// <summary>The checklist banner was dismissed.</summary>
        public const string ChecklistDismissed = "checklist_dismissed";

        /// <summary>A checklist tile was opened.</summary>
        public const string TileOpened = "tile_opened";

        /// <summary>The guide was continued.</summary>
        public const string Continued = "continued";
    }
}
