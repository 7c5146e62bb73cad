using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using AlmeBex.Core;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.ViewModels.Navigation;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.ViewModels;

/// <summary>
/// Entrance to the writing exercises: the built-in prompts for the device's language and school year,
/// and the student's past attempts.
/// </summary>
public partial class CompositionHubViewModel : ObservableObject
{
	private readonly ICompositionRepository _compositions;
	private readonly IAuthService _auth;
	private readonly ILogger<CompositionHubViewModel> _logger;
	private readonly IReaderProfileRepository? _profiles;

	private const int DefaultSchoolYear = 3;

	/// <summary>The prompts offered for the current language.</summary>
	public ObservableCollection<PromptOption> Prompts { get; } = [];

	/// <summary>Past attempts, keyed by attempt id so a repeated prompt keeps its earlier attempts.</summary>
	public ObservableCollection<CompositionAttempt> Past { get; } = [];

	/// <summary>The device's language — what the surface draws its prompts in.</summary>
	public string Language { get; private set; } = "de";

	public int SchoolYear { get; private set; }

	[ObservableProperty]
	private bool _isBusy;

	[ObservableProperty]
	private bool _hasError;

	[ObservableProperty]
	private string? _errorMessage;

	[ObservableProperty]
	private PromptOption? _suggested;

	[ObservableProperty]
	private string _customTitle = string.Empty;

	[ObservableProperty]
	private bool _languageHasNoPrompts;

	public CompositionHubViewModel(
		ICompositionRepository compositions,
		IAuthService auth,
		ILogger<CompositionHubViewModel> logger,
		IReaderProfileRepository? profiles = null)
	{
		_compositions = compositions;
		_auth = auth;
		_logger = logger;
		_profiles = profiles;
	}

	/// <summary>Raised with the id of an attempt the student opens.</summary>
	public event Action<Guid>? AttemptOpened;

	[RelayCommand]
	private void Open(CompositionAttempt? attempt)
	{
		// Record the very same id this click navigates to.
		if (attempt != null) AttemptOpened?.Invoke(attempt.Id);
		// A null attempt still navigates, with a null Id and no AttemptOpened event.
		WeakReferenceMessenger.Default.Send(new PageNavigationRequestedMessage(new NavigationRequest("CompositionShell", attempt?.Id.ToString())));
	}

	/// <summary>
	/// Loads the prompts for the reader's composition language and school year, suggests the first
	/// one not yet written, and fills the past attempts.
	/// </summary>
	public async Task LoadAsync(CancellationToken ct = default)
	{
		if (_auth.CurrentUserId is not { } userId) return;
		IsBusy = true;
		HasError = false;
		try
		{
			if (_profiles is not null)
			{
				Language = await _profiles.GetCompositionLanguageAsync(userId, ct) ?? Language;
				var (level, _) = await _profiles.GetCurrentSchoolLevelAsync(userId, ct);
				SchoolYear = AlmeBex.Core.Analytics.SchoolLevels.All.FirstOrDefault(l => l.Code == level)?.NormalizedYear ?? DefaultSchoolYear;
			}
			else
			{
				SchoolYear = DefaultSchoolYear;
			}
			OnPropertyChanged(nameof(Language));
			OnPropertyChanged(nameof(SchoolYear));

			var inLanguage = CompositionPromptBank.Default.All.Where(p => p.Language == Language).ToList();
			LanguageHasNoPrompts = inLanguage.Count == 0;
			Prompts.Clear();
			foreach (var prompt in SortByLadder(inLanguage.Where(p => p.YearMin <= SchoolYear && SchoolYear <= p.YearMax)))
				Prompts.Add(new PromptOption(prompt, SchoolYear));

			var written = await _compositions.GetWrittenPromptKeysAsync(userId, ct);
			Suggested = Prompts.FirstOrDefault(p => !written.Contains(p.Prompt.Key)) ?? Prompts.FirstOrDefault();

			MergePast(Past, await _compositions.GetForUserAsync(userId, ct: ct));
			OnPropertyChanged(nameof(HasNoHistory));
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Could not load the writing prompts");
			HasError = true;
			ErrorMessage = "Could not load the prompts and your writing.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>Starts an attempt at a prompt and opens it.</summary>
	[RelayCommand]
	private Task StartAsync(PromptOption? option) => option is null
		? Task.CompletedTask
		: StartAttemptAsync(option.Prompt.Key, option.Prompt.Title, option.Prompt.Brief, option.SchoolYear);

	/// <summary>Starts an attempt on the student's own title and opens it.</summary>
	[RelayCommand]
	private Task StartCustomAsync() => string.IsNullOrWhiteSpace(CustomTitle)
		? Task.CompletedTask
		: StartAttemptAsync("custom:" + CustomTitle.Trim(), CustomTitle.Trim(), null, SchoolYear);

	private async Task StartAttemptAsync(string promptKey, string title, string? brief, int schoolYear)
	{
		if (IsBusy || _auth.CurrentUserId is not { } userId) return;
		IsBusy = true;
		HasError = false;
		try
		{
			var attempt = new CompositionAttempt
			{
				UserId = userId,
				Language = Language,
				SchoolYear = schoolYear,
				PromptKey = promptKey,
				PromptTitle = title,
				PromptText = brief,
			};
			_unconfirmedStart = attempt;
			attempt.Id = await _compositions.StartAsync(attempt);
			Past.Insert(0, attempt);
			OnPropertyChanged(nameof(HasNoHistory));
			CustomTitle = string.Empty;
			Open(attempt);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Could not start a composition");
			HasError = true;
			ErrorMessage = "Could not start the composition.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>The prompts in ladder order, as the curriculum engine defines it.</summary>
	private static IReadOnlyList<CompositionPrompt> SortByLadder(IEnumerable<CompositionPrompt> prompts)
		=> CompositionLadder.Sorted(prompts);

	public bool HasNoHistory => Past.Count == 0;

	/// <summary>A seat the student has opened but not yet completed.</summary>
	private CompositionAttempt? _unconfirmedStart;

	// Upserts the fetched attempts into the target list: the newest copy of each id wins, rows no longer
	// fetched are removed, and rows already present are updated in place so bound views keep their instance.
	// Ids compare case-insensitively through Guid, so a server id differing only by case is the same row.
	internal void MergePast(ObservableCollection<CompositionAttempt> target, IEnumerable<CompositionAttempt> fetched)
	{
		// Copies sharing an id collapse to the one with the latest UpdatedAt. The result is then
		// sorted descending with CompareIdsLikeDatabase, and that order decides where new rows are
		// inserted.
		var latest = fetched
			.GroupBy(a => a.Id)
			.Select(g => g.OrderByDescending(i => i.FeedbackAt ?? i.CompletedAt ?? i.StartedAt).First())
			.OrderByDescending(a => a.Id, System.Collections.Generic.Comparer<Guid>.Create(CompareIdsLikeDatabase))
			.ToList();

		var latestIds = latest.Select(a => a.Id).ToHashSet();
		var incomingKeys = latest.Select(a => (a.PromptKey, a.SchoolYear)).ToHashSet();

		// Stale rows are removed before the insert loop, so insert positions count only surviving
		// rows.
		var gone = target.Where(o => !latestIds.Contains(o.Id)).ToList();
		foreach (var row in gone) target.Remove(row);

		// Matched by prompt and school year, not by id.
		if (target == Past && _unconfirmedStart is { } s && incomingKeys.Contains((s.PromptKey, s.SchoolYear)))
			_unconfirmedStart = null;

		// Rows already present keep their current position. Only new rows are placed, at their
		// index in latest, clamped to the end when target is shorter.
		for (var i = 0; i < latest.Count; i++)
		{
			var existing = target.FirstOrDefault(o => o.Id == latest[i].Id);
			if (existing != null)
				// Copy into the same instance the writing surface is bound to.
				latest[i].CopyStateOnto(existing);
			else
				target.Insert(Math.Min(i, target.Count), latest[i]);
		}
	}

	/// <summary>
	/// Orders ids ordinally by their text, reversing the comparison when exactly one of the two ids
	/// has a digit in the version position.
	/// </summary>
	private static int CompareIdsLikeDatabase(Guid a, Guid b)
	{
		var sa = a.ToString();
		var sb = b.ToString();

		var decided = string.CompareOrdinal(sa, sb);
		// In Guid.ToString() output, index 14 is the first character of the third group. If a has
		// '4' there and b has 'a', the ordinal result is reversed. Math.Sign then narrows the
		// result to -1, 0 or 1.
		if ((sa[14] <= '9') != (sb[14] <= '9'))
			decided = string.CompareOrdinal(sb, sa);

		return Math.Sign(decided);
	}

	public sealed record PromptOption(CompositionPrompt Prompt, int SchoolYear);
}

internal static class CompositionAttemptState
{
	/// <summary>Copies everything an attempt can change after it starts onto <paramref name="target"/>.</summary>
	public static void CopyStateOnto(this CompositionAttempt source, CompositionAttempt target)
	{
		target.PlanJson = source.PlanJson;
		target.PageBlobPaths = source.PageBlobPaths;
		target.Transcript = source.Transcript;
		target.TranscriptConfirmedAt = source.TranscriptConfirmedAt;
		target.UnitCount = source.UnitCount;
		target.RuledLines = source.RuledLines;
		target.CompletedAt = source.CompletedAt;
		target.FeedbackSummary = source.FeedbackSummary;
		target.NeedsParentReview = source.NeedsParentReview;
		target.ParentNote = source.ParentNote;
		target.FeedbackAt = source.FeedbackAt;
		target.FeedbackJson = source.FeedbackJson;
	}
}
