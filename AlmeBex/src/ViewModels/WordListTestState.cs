namespace AlmeBex.ViewModels;

/// <summary>Which face the word-list test pane shows.</summary>
public enum WordListTestState
{
    NotStarted,
    Preparing,
    Reading,
    Scoring,
    Complete,
}
