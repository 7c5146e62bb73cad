using System;

namespace AlmeBex.Core.Spelling;

/// <summary>
/// One book or one backed top-level section. <see cref="SectionIndex"/> is the stored integer key;
/// its label is resolved by the caller from the loaded book.
/// </summary>
public sealed record SpellingSelection(Guid BookId, int? SectionIndex);
