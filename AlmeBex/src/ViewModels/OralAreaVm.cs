/*
 * Presents one area's oral feedback verdict with localized label, note, band text and quoted
 * evidence, and offers a band dropdown built from TutorOralFeedback.Options. Changing the selected
 * option passes the area and chosen band to the injected save callback. The constructor and the
 * change hook share the _loading flag, so setting the initial selection does not trigger a save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.Oral;

namespace AlmeBex.ViewModels;

/// <summary>
/// One area's view model: the evidence verdict as given, plus a correctable
/// origin-band dropdown and the non-grading descriptor.
/// </summary>
public sealed partial class OralAreaVm : ObservableObject
{
  private readonly OralAreaVerdict _v;
  private readonly Func<OralFeedbackArea, OralBand?, Task> _save;
  private readonly string? _language;
  private bool _loading;

  public OralAreaVm(
    OralAreaVerdict v,
    bool canCorrect,
    Func<OralFeedbackArea, OralBand?, Task> save,
    bool showDescriptor = false,
    string? language = null)
  {
    _v = v;
    _save = save;
    _language = language;
    CanCorrect = canCorrect;
    Descriptor = showDescriptor ? OralFeedbackText.Descriptor(v.EffectiveBand) : null;
    // Each option gets a Japanese-style name when its Nihongo flag is set; otherwise it gets a
    // name in the view model's language.
    Options = TutorOralFeedback.Options(canCorrect, v.IsCorrected,null).Select(o => new BandOption(o.Band,o.Nihongo ? OralFeedbackText.OralBandNameNihongo(o.Band, o.Label) : OralFeedbackText.OralBandName(o.Band, o.Label, _language))).ToList();
    // The generated SelectedOption setter calls OnSelectedOptionChanged, so this flag keeps the
    // initial selection from being saved. If no option matches the effective band, the first
    // option is selected.
    _loading = true;
    SelectedOption = Options.FirstOrDefault(o => o.Band == v.EffectiveBand) ?? Options[0];
    _loading = false;
  }

  public string AreaLabel => OralFeedbackText.AreaDisplay(_v.Area, _language);
  /// <summary>
  /// Only the exact value "ja" selects the Japanese note; null or any other language gets the
  /// English note.
  /// </summary>
  public string AreaNote => _language is "ja" ? OralFeedbackText.AreaNoteJa(_v.Area) : OralFeedbackText.AreaNoteEn(_v.Area);
  public string BandText => OralFeedbackText.Band(_v.EffectiveBand, _v.IsCorrected, _language, _v.OverriddenByName);
  public string? Evidence => _v.Evidence is null ? null : $"「{_v.Evidence}」";
  public bool HasEvidence => Evidence is not null;
  public string CorrectedNote => _language is "ja" ? OralFeedbackText.CorrectedNoteJa(_v.EffectiveBand) : OralFeedbackText.CorrectedNoteEn(_v.EffectiveBand);
  public bool IsCorrected => _v.IsCorrected;
  public bool CanCorrect { get; }
  public IReadOnlyList<BandOption> Options { get; }
  public string? Descriptor { get; }
  public bool HasDescriptor => Descriptor is not null;

  [ObservableProperty]
  private BandOption selectedOption = null!;

  partial void OnSelectedOptionChanged(BandOption value)
  {
    // The save task is discarded, not awaited, so the setter returns before the save finishes.
    if (!_loading)
      _ = _save(_v.Area, value.Band);
  }

  public sealed record BandOption(OralBand? Band, string Label);
}
