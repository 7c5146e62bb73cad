namespace AlmeBex.ViewModels;

/// <summary>One earlier run of a word-list test, for the trend row.</summary>
public sealed record TestTrendPoint(DateTimeOffset When, double Score);
