/*
 * Declares a static class holding one read-only integer array, newlineCuts.
 */
using System.Runtime.CompilerServices;
using ToolGood.Words.Pinyin;

namespace AlmeBex.Core.Services;

public static class ReferenceTokens
{
    private static readonly int[] newlineCuts;
}
