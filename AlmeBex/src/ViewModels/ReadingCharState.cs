namespace AlmeBex.ViewModels;

/// <summary>How far the reader has got with one character of the text.</summary>
public enum ReadingCharState
{
    Pending,
    Skipped,
    Forgotten,
}
