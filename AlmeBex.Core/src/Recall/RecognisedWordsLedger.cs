/*
 * Holds two defaults: a window of seven and five required correct answers.
 */
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Recall;

public static class RecognisedWordsLedger
{
    public const int DefaultWindow = 7;
    public const int DefaultRequiredCorrect = 5;
}
