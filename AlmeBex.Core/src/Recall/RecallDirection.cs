/*
 * Names the two directions a recall runs: forward and backward.
 */
namespace AlmeBex.Core.Recall;

public enum RecallDirection
{
    Forward,
    Backward,
}
