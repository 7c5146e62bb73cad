namespace AlmeBex.ViewModels;

/// <summary>How a page is read: practised, scored, the whole book in one go, or echoed after the voice.</summary>
public enum ReadingMode
{
    Ungraded,
    Graded,
    WholeBook,
    EchoGraded,
}
