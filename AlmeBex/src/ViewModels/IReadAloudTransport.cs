namespace AlmeBex.ViewModels;

/// <summary>A view model whose text is read aloud across a whole book, as the read-aloud transport shows and seeks it.</summary>
public interface IReadAloudTransport
{
    /// <summary>Characters of the book from the cursor on, read so far (0 to the remaining span).</summary>
    double BookProgress { get; }

    /// <summary>The whole book's length in characters.</summary>
    int BookSpanChars { get; }

    /// <summary>Characters of the book before where reading started.</summary>
    int ConsumedCharsBeforeCursor { get; }

    bool HasBookProgress { get; }

    /// <summary>Characters handed to speech in this run; 0 before it starts.</summary>
    int TtsTotalChars { get; }

    /// <summary>What is left to read, as shown under the slider.</summary>
    string BookRemainingDisplay { get; }

    /// <summary>Moves reading to <paramref name="progress"/> characters past the cursor.</summary>
    void SeekToBookProgress(double progress);
}
