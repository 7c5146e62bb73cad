namespace AlmeBex.ViewModels;

/// <summary>Which word-list activity a session report is about.</summary>
public enum WordListSessionKind
{
    FlashCards,
    CardGame,
    Test,
    Recall,
}
