using AlmeBex.Core.Spelling;

namespace AlmeBex.ViewModels;

/// <summary>The names the reports give the kinds of activity.</summary>
public static class ActivityTypeLabels
{
    public static string Label(SpellingMode mode) => mode switch
    {
        SpellingMode.Test => "Test",
        SpellingMode.SayRepeat => "Say it",
        _ => "Practice",
    };
}
