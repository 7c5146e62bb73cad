using System.Runtime.CompilerServices;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Navigation;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

/// <summary>The word-list player's view of the app's services and models.</summary>
public static class WordListPlayExtensions
{
    static readonly ConditionalWeakTable<IGameResultRepository, Dictionary<Guid, IReadOnlyList<GameResult>>> loadedResults = new();

    /// <summary>Keeps the results last read for a book, for <see cref="Results"/>.</summary>
    public static void Keep(this IGameResultRepository repository, Guid bookId, IReadOnlyList<GameResult> results) =>
        loadedResults.GetOrCreateValue(repository)[bookId] = results;

    extension(IGameResultRepository repository)
    {
        /// <summary>The book's results as last read from the store; empty until they have been read.</summary>
        public IReadOnlyList<GameResult> Results(Guid? bookId) =>
            bookId is { } id && loadedResults.TryGetValue(repository, out var byBook) && byBook.TryGetValue(id, out var results)
                ? results : [];
    }

    extension(IViewSelectionMemory memory)
    {
        /// <summary>The word list's last setup for the selected reader: mode, scope and section.</summary>
        public (string Mode, string Scope, int? Section)? Recall() =>
            ReaderSelection.Current is { } reader && memory.Recall<WordListSetupMemory>(reader.Id) is { } s
                ? (s.Mode, s.Scope, s.Section) : null;

        /// <summary>Remembers the word list's setup for the selected reader.</summary>
        public void Remember(string mode, string scope, int? section, (int Min, int Max) range)
        {
            if (ReaderSelection.Current is { } reader)
                memory.Remember(reader.Id, new WordListSetupMemory(mode, scope, section, range.Min, range.Max));
        }
    }

    extension(IAppReviewPrompts prompts)
    {
        /// <summary>Offers the review prompt on arrival at studying; the service decides whether it shows.</summary>
        public void AskAfterStudying() => _ = prompts.MaybeAfterPeakSessionAsync(null);
    }

    extension(IReadAloudSettings settings)
    {
        /// <summary>Whether words are read aloud: the settings have a speed but no off switch.</summary>
        public bool Enabled => settings.SpeedRate > 0;
    }

    extension(ISessionRepository sessions)
    {
        /// <summary>Whether reading sessions can be recorded: the repository is always open.</summary>
        public bool IsActive => true;
    }

    extension(IUserRepository users)
    {
        /// <summary>The signed-in user's row; the repository keeps none, so the defaults apply.</summary>
        public User? Current => null;
    }

    extension(User user)
    {
        /// <summary>The user's default for a list's activities; unset unless the user row carries it.</summary>
        public bool? DefaultActivityEnabled => null;
    }

    extension(Book book)
    {
        /// <summary>The list's own activity switch; unset unless the list carries it.</summary>
        public bool? ActivityEnabled => null;

        /// <summary>A note book page is studied whole; word lists of either kind are not note books.</summary>
        public bool IsNoteBook => !book.ContentType.IsListLike();
    }

    extension(IAsrService asr)
    {
        /// <summary>A recogniser over the speech service, or null when it can't listen.</summary>
        public SpeechRecognizer? CreateRecognizer() => asr.IsAvailable ? new SpeechRecognizer(asr) : null;
    }
}
