namespace AlmeBex.Core.Text;

/// <summary>Fully offline Chinese→pinyin service, built on ToolGood.Words.Pinyin.</summary>
public sealed partial class OfflinePinyinService : IPinyinService
{
    /// <summary>
    /// Always true, since lookups run offline through ToolGood.Words.Pinyin.
    /// </summary>
    public bool IsAvailable => true;
}
