using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// A Pipeline destination book plus the section it should open on.
/// </summary>
public sealed record AssignmentStart(
    System.Guid BookId,
    int? SectionIndex);
