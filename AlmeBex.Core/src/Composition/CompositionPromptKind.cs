/*
 * Two prompt kinds; CompositionLadder sorts by declaration order, putting Text before Picture.
 */
namespace AlmeBex.Core.Composition;

public enum CompositionPromptKind
{
    Text,
    Picture,
}
