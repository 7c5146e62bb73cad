using AlmeBex.Core.Text;

namespace AlmeBex.Core.Recall;

public static class RecallQuestionBuilder
{
    public const int OptionCount = 4;
}
