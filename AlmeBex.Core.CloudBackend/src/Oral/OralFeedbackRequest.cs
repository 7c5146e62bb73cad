using System.Collections.Generic;
using System.Linq;
using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Oral
{
    /// <summary>
    /// The turn log of one spoken conversation, sent to the edge function that scales feedback from it.
    /// </summary>
    /// <param name="Language">The conversation's language.</param>
    /// <param name="UiLanguage">The app's own UI language, so feedback can be delivered in it.</param>
    /// <param name="Rung">The ladder rung the conversation ran under.</param>
    /// <param name="Level">The learner's level.</param>
    /// <param name="PageText">The page/passage text the conversation was about.</param>
    /// <param name="Picture">Whether the conversation concerned a picture rather than on-screen text.</param>
    /// <param name="Turns">Who said what - true = the assistant, false = the learner.</param>
    public sealed record OralFeedbackRequest(
        string Language,
        string UiLanguage,
        OralRung Rung,
        string Level,
        string PageText,
        bool Picture,
        IReadOnlyList<(bool IsAssistant, string Text)> Turns);
}
