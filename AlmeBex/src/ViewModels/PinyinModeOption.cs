/*
 * Pairs a pinyin visibility mode with its display name for selection.
 */
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public sealed record PinyinModeOption(PinyinVisibility Mode, string Name);
