namespace AlmeBex.Core.Text;

/// <summary>Radical and component breakdown of Chinese characters.</summary>
public interface ICharacterCompositionService
{
    bool IsAvailable { get; }

    /// <summary>What one character is made of; null when nothing is known about it.</summary>
    CharacterComposition? Of(string character);
}

