/*
 * Declares an empty static class in the games namespace, importing the models namespace.
 */
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Games;

public static class WordListCardTrim
{
}
