/*
 * Models one language row of a voice picker, holding its code, label, available voices and the
 * chosen voice. A voice change and a preview request are each handed to callbacks that the creator
 * supplies, passing the row itself so the owner can tell which language acted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>One language of the per-reader voice picker.</summary>
public partial class VoiceLanguageRow : ObservableObject
{
    private readonly Action<VoiceLanguageRow> _onVoiceChanged;
    private readonly Func<VoiceLanguageRow, Task> _onPreview;

    public VoiceLanguageRow(string code, string label, IEnumerable<TtsVoice> voices, TtsVoice? initial,
        Action<VoiceLanguageRow> onVoiceChanged, Func<VoiceLanguageRow, Task> onPreview)
    {
        Code = code;
        Label = label;
        _onVoiceChanged = onVoiceChanged;
        _onPreview = onPreview;
        // Voices are filled before the selection below, which indexes into them.
        foreach (var v in voices) Voices.Add(v);
        // Falls back to the first voice; with no voices and a null initial, the indexer throws
        // ArgumentOutOfRangeException. Assigning the field skips the change hook, so the callback
        // is not invoked during construction.
        selectedVoice = initial ?? Voices[0];
    }

    public string Code { get; }
    public string Label { get; }
    public ObservableCollection<TtsVoice> Voices { get; } = new();

    [ObservableProperty]
    private TtsVoice? selectedVoice;

    /// <summary>
    /// The generated hook runs only when the selection actually changes.
    /// </summary>
    partial void OnSelectedVoiceChanged(TtsVoice? value) => _onVoiceChanged(this);

    [RelayCommand]
    private Task PreviewAsync() => _onPreview(this);
}
