/*
 * Pairs a list of library actions with accompanying text notes.
 */
using AlmeBex.Core.Assistant.Actions;

namespace AlmeBex.Services.Editing;

public sealed record LibraryPlanResolution(
    IReadOnlyList<LibraryAction> Actions,
    IReadOnlyList<string> Notes);
