/*
 * Declares an empty static class in the recording namespace, with no members.
 */
namespace AlmeBex.Core.Recording;

public static class UnfinishedRecordingRecovery
{
}
