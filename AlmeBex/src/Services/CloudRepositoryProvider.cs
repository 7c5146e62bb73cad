/*
 * Looks up the game-result, word-list-test and spelling-session repositories in the app's service
 * locator, for code that is built without being handed one.
 */
using AlmeBex.Core.CloudBackend.Data.Repositories;

namespace AlmeBex.Services;

/// <summary>The app's registered cloud repositories, for services built without one.</summary>
public static class CloudRepositoryProvider
{
    /// <summary>
    /// Each getter asks the locator when it is called, and this class keeps no copy of what it
    /// returns.
    /// </summary>
    public static IGameResultRepository GetGameResults() => ServiceLocator.GetRequiredService<IGameResultRepository>();

    public static IWordListTestRepository GetWordListTests() => ServiceLocator.GetRequiredService<IWordListTestRepository>();

    public static ISpellingSessionRepository GetSpellingSessions() => ServiceLocator.GetRequiredService<ISpellingSessionRepository>();
}
