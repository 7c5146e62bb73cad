using System;



namespace AlmeBex.ViewModels;



/// <summary>

/// One vertical bar of the trimmer waveform.

/// </summary>

public sealed record WaveformBarVm(float Level, bool IsCut, TimeSpan Position);
