/*
 * Lists three kinds of evidence that a page is not story text.
 */
namespace AlmeBex.Core.Editing;

public enum NonStoryEvidence
{
    Advertisement,
    Copyright,
    Synopsis,
}
