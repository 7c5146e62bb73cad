/*
 * Pairs a word with the GoodWordSource it was taken from.
 */
namespace AlmeBex.Core.Composition;

public sealed record GoodWord(string Word, GoodWordSource Source);
