using AlmeBex.Core.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.Games;

public static class CardScorer
{
    public const double PerfectThreshold = 99.5;
    public const double CloseThreshold = 70.0;
    public const double PartialThreshold = 40.0;
    public const double ToneDemotionThreshold = 0.5;
}
