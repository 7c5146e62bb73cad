using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

/// <summary>A tutor turn of the practice conversation, with the feedback on the learner's answer before it.</summary>
public partial class OralTurnVm
{
    public OralTurnVm(int turnIndex, string answer, string reply)
    {
        IsJas = true;
        TurnIndex = turnIndex;
        Speaker = "Tutor";
        Text = reply;
        English = reply;
        HelpNote = string.IsNullOrWhiteSpace(answer) ? string.Empty : $"You said: {answer}";
    }

    /// <summary>A tutor turn numbered <paramref name="turnIndex"/>; its texts come from the initialiser.</summary>
    public OralTurnVm(int turnIndex)
    {
        IsJas = true;
        TurnIndex = turnIndex;
        Speaker = "Tutor";
        Text = English = string.Empty;
    }

    /// <summary>The tutor's reply in the reading's language; what the turn shows and speaks.</summary>
    public string JapaneseReply { get => Text; init => Text = value; }

    /// <summary>The reply laid out sentence by sentence, when it has more than one.</summary>
    public string? Visualization { get; init; }

    /// <summary>The question the reply ends on, shown as a nudge for the learner's next answer.</summary>
    public string? NudgeText { get; init; }

    /// <summary>The reply in English.</summary>
    public string? EnglishText { get; init { field = value; English = value ?? Text; } }

    /// <summary>On the reading rungs, the question the learner's next answer is to take up.</summary>
    public string? AnswerEnglishText { get; init; }

    [ObservableProperty] string? userFeedback;
    [ObservableProperty] bool userFeedbackCorrect;
}
