/*
 * Lists the four outcomes a flush can report: saved, skipped, failed, abandoned.
 */
namespace AlmeBex.Core.Editing;

public enum FlushOutcome
{
    Saved,
    Skipped,
    Failed,
    Abandoned,
}
