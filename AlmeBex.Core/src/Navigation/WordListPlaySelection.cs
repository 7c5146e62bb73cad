using System;

namespace AlmeBex.Core.Navigation;

/// <summary>
/// The Pipeline value for a play from a saved word list, with the section to open on.
/// </summary>
public sealed record WordListPlaySelection(Guid? ListId, int? SectionIndex);
