namespace AlmeBex.Core.Text;

/// <summary>
/// When pinyin hints fade out for a reader.
/// </summary>
public static class PinyinFadePolicy
{
    public const int WindowSize = 3;

    public const int RequiredGood = 2;

    public const int MinAttempts = 2;
}
