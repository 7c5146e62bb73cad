namespace AlmeBex.Core.Text;

/// <summary>Radical and component breakdown of Chinese characters.</summary>
public interface ICharacterCompositionService
{
    bool IsAvailable { get; }
}
