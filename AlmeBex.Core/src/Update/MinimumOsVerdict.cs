/*
 * Result of a minimum OS check: whether it blocks updating, why, and both versions.
 */
namespace AlmeBex.Core.Update;

public readonly record struct MinimumOsVerdict(
    bool BlocksUpdate,
    string? Reason,
    Version? Required,
    Version? Running);
