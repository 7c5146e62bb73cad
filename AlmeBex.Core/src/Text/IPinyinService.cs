namespace AlmeBex.Core.Text;

/// <summary>Chinese to pinyin conversion.</summary>
public interface IPinyinService
{
    bool IsAvailable { get; }
}
