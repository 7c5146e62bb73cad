namespace AlmeBex.Core.Grading;

/// <summary>A reading-level scale for one language family.</summary>
public interface IReadingLevelScale
{
    string ScaleId { get; }
}
