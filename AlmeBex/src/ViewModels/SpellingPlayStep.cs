namespace AlmeBex.ViewModels;

/// <summary>The screen a spelling game is on.</summary>
public enum SpellingPlayStep
{
    IntroPick,
    IntroPractice,
    TestIntro,
    Dictation,
    DictationFade,
    SessionPhoto,
    Results,
    SayRepeatIntroPick,
    SayRepeatIntroFade,
    SayRepeatWord,
    SayRepeatDone,
    SayRepeatSummary,
    Blocked,
}
