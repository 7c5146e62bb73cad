using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

/// <summary>
/// Reversible reviewer correction for the mark glyph ONLY. Void alignments have no
/// readable reference character, so the override is keyed by <see cref="ReferenceIndex"/> (the
/// alignment's <c>ReferenceStart</c>) and applied as a display/ExportJson overlay in
/// <see cref="LongTakeReviewAssembler"/>. The stored alignment and its calibration input are never
/// mutated — clearing the override restores the automatic mark exactly.
/// </summary>
public readonly record struct MarkOverride(int ReferenceIndex, AlignmentType CorrectedType);
