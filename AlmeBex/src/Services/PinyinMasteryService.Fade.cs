using AlmeBex.Core.Text;

namespace AlmeBex.Services;

public sealed partial class PinyinMasteryService
{
    private IReadOnlySet<string>? _mastered;
    private Task? _load;

    /// <summary>
    /// The Han words whose pinyin has been mastered. The first read starts loading the history, so it is null
    /// until that load ends.
    /// </summary>
    public IReadOnlySet<string>? MasteredWordSet
    {
        get
        {
            _load ??= LoadMasteredAsync();
            return _mastered;
        }
    }

    /// <summary>Choosing to fade mastered pinyin reloads the mastered words, so the latest sessions count.</summary>
    public void SyncFadeFrom(PinyinVisibility mode)
    {
        if (mode == PinyinVisibility.FadeMastered)
            _load = LoadMasteredAsync();
    }

    private async Task LoadMasteredAsync() =>
        _mastered = await AttemptsAsync(TokenizationProfile.Hanzi, CancellationToken.None);
}
