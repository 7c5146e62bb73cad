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

    [ObservableProperty] string? userFeedback;
    [ObservableProperty] bool userFeedbackCorrect;
}
