namespace AlmeBex.ViewModels;

/// <summary>One scored word of a word-list test run.</summary>
public sealed class TestItemResult
{
    public required string Label { get; init; }

    /// <summary>0..1.</summary>
    public double Score { get; init; }
}
