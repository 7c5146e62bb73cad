using AlmeBex.Core.Audio;

namespace AlmeBex.ViewModels;

/// <summary>
/// One cut range of the trimmer, with its start and end already formatted for display.
/// </summary>
public sealed record CutVm(AudioRange Range, string StartText, string EndText);
