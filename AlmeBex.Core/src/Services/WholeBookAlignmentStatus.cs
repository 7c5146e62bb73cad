/*
 * Names three outcomes of aligning a whole book: aligned, nothing read, too large.
 */
namespace AlmeBex.Core.Services;

public enum WholeBookAlignmentStatus
{
    Aligned,
    NothingRead,
    TooLarge,
}
