namespace AlmeBex.Core.Text;

/// <summary>Offline CC-CEDICT dictionary.</summary>
public interface ICedictService
{
    bool IsAvailable { get; }

    /// <summary>The gloss of the best entry filed under a simplified headword; false when there is none.</summary>
    bool TryGetGloss(string term, out string gloss);
}
