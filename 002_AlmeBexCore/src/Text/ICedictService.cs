namespace AlmeBex.Core.Text;

/// <summary>Offline CC-CEDICT dictionary.</summary>
public interface ICedictService
{
    bool IsAvailable { get; }
}
