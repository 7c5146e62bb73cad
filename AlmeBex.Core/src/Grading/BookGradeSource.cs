namespace AlmeBex.Core.Grading;

/// <summary>Where a book's grade came from.</summary>
public enum BookGradeSource
{
    NativePublisher,
    Devised,
}
