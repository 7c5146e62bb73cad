/*
 * Names the three results an idempotent insert can report to its caller.
 */
namespace AlmeBex.Core.CloudBackend.Data;

public enum IdempotentInsertOutcome
{
    Inserted,
    AlreadyExisted,
    RecoveredAfterFailure,
}
