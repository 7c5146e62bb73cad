using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Velbelor.Telemetry;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.ViewModels;

public partial class CloudLibraryViewModel
{
	/// <summary>The family's members from the last load; the sharing targets come from them.</summary>
	private IReadOnlyList<User> _members = [];

	/// <summary>Per reader, the books that reader has finished a reading session of.</summary>
	private Dictionary<Guid, HashSet<Guid>> _readBooks = [];

	/// <summary>Loads the library.</summary>
	public Task LoadAsync() => LoadCoreAsync();

	/// <summary>Reads the family's books, members, granted readers, the viewer's grades and who has read what, then shows them.</summary>
	private async Task LoadCoreAsync()
	{
		long started = Stopwatch.GetTimestamp();
		IsLoading = true;
		ErrorMessage = null;
		ShowWhileRefreshing();
		try
		{
			User? user = _auth.CurrentUser;
			IReadOnlyList<User> members = user is null ? [] : await _users.GetByFamilyIdAsync(user.FamilyId, CancellationToken.None);
			IReadOnlyList<GrantedReader> granted = _grants is null ? [] : await _grants.ListMyGrantedReadersAsync();
			IReadOnlyDictionary<Guid, BookReadingGrade> grades = _bookGrades is not null && user is not null
				? await _bookGrades.GetForReaderAsync(user.Id)
				: new Dictionary<Guid, BookReadingGrade>();
			IReadOnlyList<Book> books = await _books.GetForCurrentUserAsync();

			Dictionary<Guid, HashSet<Guid>> readBooks = [];
			if (_sessions is not null)
			{
				foreach (Guid readerId in granted.Select(r => r.ReaderId).Append(user?.Id ?? Guid.Empty).Where(id => id != Guid.Empty).Distinct())
				{
					readBooks[readerId] = (await _sessions.GetForUserAsync(readerId))
						.Where(s => s.BookId is not null && s.EndedAt is not null)
						.Select(s => s.BookId!.Value)
						.ToHashSet();
				}
			}
			_readBooks = readBooks;

			LibraryLoad load = new(user?.FamilyId, user?.Id, _auth.CurrentRole, members, false, granted, grades, books);
			LibraryShelfSnapshot.Store(load);
			ApplyLoad(load);
			ReportLoad(started, Stopwatch.GetElapsedTime(started).TotalMilliseconds, fromSnapshot: false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Loading the library failed");
			ErrorMessage = "Couldn't load your library. Check the connection and try again.";
			StatusMessage = null;
			IsLoading = false;
			ReportLoad(started, null, fromSnapshot: false);
		}
	}

	/// <summary>The uploader's name as the viewer may see it: another parent stays unnamed when the family hides parents' names.</summary>
	private static string? UploaderName(Book book, IReadOnlyList<User> members, bool hideOtherParentNames)
	{
		User? uploader = members.FirstOrDefault(m => m.Id == book.AddedBy);
		if (uploader is null) return null;
		return hideOtherParentNames && uploader.Role is UserRole.Admin or UserRole.Parent
			? "Another parent"
			: uploader.DisplayName ?? uploader.Username;
	}

	/// <summary>What a story book still lacks before it can be read: pages, or a first check of its text.</summary>
	public sealed record BookTextGap(string Name, string Label);

	public sealed class BookTextGapScanner
	{
		public BookTextGap? Assess(Book book) =>
			book.PageCount == 0 ? new BookTextGap("no-pages", "No pages yet")
			: book.NeedsReview ? new BookTextGap("needs-review", "Text needs a check")
			: null;
	}

	private static class BookCountFormat
	{
		public static string Summary(int count) => count == 1 ? "1 book" : $"{count} books";
	}

	/// <summary>The languages a book can be read in, by code and display name.</summary>
	private static class BookLanguages
	{
		public const string UnknownCode = "und";
		public const string UnknownName = "Unknown";

		public static IReadOnlyList<string> Codes { get; } = AlmeBex.Core.Analytics.Languages.All.Select(l => l.Code).ToList();

		public static IReadOnlyList<string> DisplayNames { get; } = Codes.Select(NameOf).ToList();

		public static bool IsKnown(string? code) => code is not null && Codes.Contains(code.Split('-')[0].ToLowerInvariant());

		public static string NameOf(string code) => KnownLanguages.NameFor(code) ?? code;
	}

	private static class LoadingStatus
	{
		public const string DefaultMessage = "Refreshing…";

		/// <summary>A library should draw within two seconds.</summary>
		public const double CutoffMs = 2000;
	}

	private static class LibraryLoadReporter
	{
		/// <summary>Reports the first load of this screen only.</summary>
		public static void TryReport(IVelbelorTelemetry? telemetry, double ms, double? shownMs, bool fromSnapshot, ref bool reported)
		{
			if (reported || telemetry is null) return;
			reported = true;
			telemetry.TrackEvent("library_load", new Dictionary<string, string>
			{
				["ms"] = ((long)ms).ToString(),
				["shown_ms"] = shownMs is { } shown ? ((long)shown).ToString() : "",
				["from_snapshot"] = fromSnapshot ? "true" : "false",
			});
		}
	}

	private static class LevelRules
	{
		public static string ReadingGradeName(int grade) => $"Grade {grade}";
	}

	/// <summary>The parent's library filters over a book.</summary>
	private static class ParentLibraryFilters
	{
		public static string LevelLabel(Book book) => book.ReadingGrade is int grade ? LevelRules.ReadingGradeName(grade) : "Not assessed";

		public static string LevelDetail(Book book) => book.HskBand is { Length: > 0 } band ? $"HSK {band}" : "";

		/// <summary>The test every filter together applies; null when none narrows the list.</summary>
		public static Func<Book, bool>? Compile(string search, BookContentType? type, string level, Guid? uploaderId,
			string? languageCode, string? readStatus, Guid? readerId, IReadOnlyDictionary<Guid, HashSet<Guid>> readBooks)
		{
			string text = search.Trim();
			bool byRead = readStatus is "read" or "unread" && readerId is not null;
			if (text.Length == 0 && type is null && level == "All levels" && uploaderId is null
				&& string.IsNullOrEmpty(languageCode) && !byRead)
				return null;
			HashSet<Guid> read = byRead ? readBooks.GetValueOrDefault(readerId!.Value) ?? [] : [];
			return book =>
				(text.Length == 0
					|| book.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
					|| book.Author.Contains(text, StringComparison.OrdinalIgnoreCase)
					|| book.TitleTranslated.Contains(text, StringComparison.OrdinalIgnoreCase))
				&& (type is null || book.ContentType == type)
				&& (level == "All levels" || LevelLabel(book) == level)
				&& (uploaderId is null || book.AddedBy == uploaderId)
				&& (string.IsNullOrEmpty(languageCode)
					|| (languageCode == BookLanguages.UnknownCode ? !BookLanguages.IsKnown(book.Language) : book.Language.StartsWith(languageCode, StringComparison.OrdinalIgnoreCase)))
				&& (!byRead || read.Contains(book.Id) == (readStatus == "read"));
		}
	}

	private static class ObservableDiff
	{
		/// <summary>Makes <paramref name="target"/> hold <paramref name="source"/> in order, keeping rows that stay.</summary>
		public static void ApplyInPlace<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
		{
			HashSet<T> keep = [.. source];
			for (int i = target.Count - 1; i >= 0; i--)
				if (!keep.Contains(target[i])) target.RemoveAt(i);
			for (int i = 0; i < source.Count; i++)
			{
				int at = target.IndexOf(source[i]);
				if (at == i) continue;
				if (at >= 0) target.Move(at, i);
				else target.Insert(i, source[i]);
			}
		}
	}

	private static class SharedBookCandidates
	{
		/// <summary>The family's readers other than the uploader.</summary>
		public static IReadOnlyList<User> Readers(Guid? uploaderId, IReadOnlyList<User> members) =>
			members.Where(m => m.Id != uploaderId && m.RemovedAt is null && m.Role is UserRole.Member or UserRole.Student or UserRole.User).ToList();
	}

	private static class BookTitleLabel
	{
		public static bool HasTranslation(string title, string? translated) =>
			!string.IsNullOrWhiteSpace(translated) && !string.Equals(title, translated, StringComparison.Ordinal);
	}

	private static class LibraryBookStatus
	{
		public static string Label(BookStatus status) => status switch
		{
			BookStatus.Published => "Ready",
			BookStatus.Archived => "Archived",
			_ => "Draft",
		};
	}
}
