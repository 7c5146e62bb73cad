using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Editing;

namespace AlmeBex.ViewModels;

/// <summary>
/// Which edit requests the signed-in user can see and decide on — pending requests for
/// pages and books they own (reviewer), plus their own recent requests (suggester) —
/// and approve/reject the pending reviewer rows.
/// </summary>
[UsedImplicitly]
public partial class EditRequestInboxViewModel : ObservableObject
{
	private readonly IPageEditRequestRepository _repo;
	private readonly IBookEditRequestRepository _bookRepo;
	private readonly ILogger<EditRequestInboxViewModel> _logger;
	/// <summary>
	/// Optional. It is passed to EditingStatsEvents.InvalidateSelf even when null.
	/// </summary>
	private readonly IAuthService? _auth;
	private readonly DispatcherQueue _ui;

	public EditRequestInboxViewModel(
		IPageEditRequestRepository repo, IBookEditRequestRepository bookRepo,
		ILogger<EditRequestInboxViewModel> logger, IAuthService? auth = null)
	{
		_repo = repo;
		_bookRepo = bookRepo;
		_logger = logger;
		_auth = auth;
		// Captured for the async actions that follow a network await — those continuations
		// must touch ObservableCollections on the UI thread (same contract as the other lists).
		_ui = DispatcherQueue.GetForCurrentThread();
		// Every Clear or Add on these lists recomputes the counts. Swapping in 20 rows fires 21
		// recomputes, one for the Clear and one per Add.
		Pending.CollectionChanged += (_, _) => OnAnyChanged();
		PendingBooks.CollectionChanged += (_, _) => OnAnyChanged();
		Mine.CollectionChanged += (_, _) => OnAnyChanged();
	}

	// CollectionChanged handlers must run on the UI thread — the async actions hop to it
	// before mutating the collections below.
	private void OnAnyChanged() => UpdateDerived();

	/// <summary>Pending requests on pages the user owns — approve/reject works on these.</summary>
	public ObservableCollection<PageEditRequest> Pending { get; } = [];

	/// <summary>Pending <b>book</b>-edit requests on books the user owns.</summary>
	public ObservableCollection<BookEditRequestItem> PendingBooks { get; } = [];

	/// <summary>The user's own recent page and book requests that are no longer pending.</summary>
	public ObservableCollection<MyEditRequestItem> Mine { get; } = [];

	/// <summary>True when the user has requests to review.</summary>
	public bool IsReviewer => TotalPending > 0;
	/// <summary>
	/// True only when there is nothing to review and nothing of the user's own.
	/// </summary>
	public bool IsEmpty => TotalPending == 0 && MineCount == 0;
	/// <summary>True when the user has nothing to review but has requests of their own.</summary>
	public bool ShowReviewerEmpty => TotalPending == 0 && MineCount > 0;
	/// <summary>True when the user has requests to review but none of their own.</summary>
	public bool ShowMineEmpty => TotalPending > 0 && MineCount == 0;

	public bool HasPagePending => Pending.Count > 0;
	public bool HasBookPending => PendingBooks.Count > 0;
	public bool HasMine => MineCount > 0;

	[ObservableProperty] private bool isLoading;
	[ObservableProperty] private string? errorMessage;
	/// <summary>
	/// Changing the counts raises IsEmpty and the Has* flags through these attributes. IsReviewer
	/// and the Show*Empty flags are raised by hand in UpdateDerived.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasPagePending), nameof(HasBookPending))] private int totalPending;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasMine))] private int mineCount;

	[RelayCommand]
	private Task RefreshAsync() => LoadAsync();

	[RelayCommand]
	private async Task WithdrawMineAsync(MyEditRequestItem item)
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			// IsBook picks the repository, so the Id is only meaningful to the matching one.
			if (item.IsBook)
				await _bookRepo.WithdrawAsync(item.Id);
			else
				await _repo.WithdrawAsync(item.Id);
			Mine.Remove(item);
			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to withdraw edit request {RequestId}", item.Id);
			ErrorMessage = "Couldn't withdraw that request — please try again.";
		}
		finally
		{
			IsLoading = false;
		}
	}

	[RelayCommand]
	private async Task ApproveAsync(PageEditRequest req)
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			await _repo.ApproveAsync(req.Id, string.Empty);
			// The row is removed only after the server call succeeds. On failure it stays listed
			// so the user can try again.
			_ui.EnqueueOrInvoke(() => Pending.Remove(req));
			// Only approvals invalidate the editing stats; rejects do not.
			EditingStatsEvents.InvalidateSelf(_auth);
			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to approve edit request {RequestId}", req.Id);
			ErrorMessage = "Couldn't approve that request — please try again.";
		}
		finally
		{
			IsLoading = false;
		}
	}

	[RelayCommand]
	private async Task RejectAsync(PageEditRequest req)
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			await _repo.RejectAsync(req.Id, string.Empty);
			_ui.EnqueueOrInvoke(() => Pending.Remove(req));
			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to reject edit request {RequestId}", req.Id);
			ErrorMessage = "Couldn't reject that request — please try again.";
		}
		finally
		{
			IsLoading = false;
		}
	}

	[RelayCommand]
	private async Task ApproveBookAsync(BookEditRequestItem item)
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			await _bookRepo.ApproveAsync(item.Id, string.Empty);
			_ui.EnqueueOrInvoke(() => PendingBooks.Remove(item));
			EditingStatsEvents.InvalidateSelf(_auth);
			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to approve book edit request {RequestId}", item.Id);
			ErrorMessage = "Couldn't approve that request — please try again.";
		}
		finally
		{
			IsLoading = false;
		}
	}

	[RelayCommand]
	private async Task RejectBookAsync(BookEditRequestItem item)
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			await _bookRepo.RejectAsync(item.Id, string.Empty);
			_ui.EnqueueOrInvoke(() => PendingBooks.Remove(item));
			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to reject book edit request {RequestId}", item.Id);
			ErrorMessage = "Couldn't reject that request — please try again.";
		}
		finally
		{
			IsLoading = false;
		}
	}

	/// <summary>
	/// Refetch both lists. Called when the page becomes visible; a failure shows the retry
	/// state and leaves any previously-displayed rows in place.
	/// </summary>
	public async Task LoadAsync()
	{
		IsLoading = true;
		ErrorMessage = null;
		try
		{
			// The four fetches run one after another. Any failure throws before SwapAll, so either
			// all four lists are replaced or none are, and the old rows stay visible.
			var pending = await _repo.GetForReviewAsync();
			var pendingBooks = await _bookRepo.GetForReviewAsync();
			var mine = await _repo.GetMineAsync();
			var myBooks = await _bookRepo.GetMineAsync();

			// SwapAll mutates bound collections, so it runs on the captured UI dispatcher.
			_ui.EnqueueOrInvoke(() => SwapAll(pending, pendingBooks, mine, myBooks));

			UpdateDerived();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load edit requests");
			ErrorMessage = "Couldn't load edit requests — please retry";
		}
		finally
		{
			IsLoading = false;
		}
	}

	private void SwapAll(
		IReadOnlyList<PageEditRequest> pending,
		IReadOnlyList<BookEditRequest> pendingBooks,
		IReadOnlyList<PageEditRequest> mine,
		IReadOnlyList<BookEditRequest> myBooks)
	{
		// Pending pages (incoming from suggesters)
		SwapCollection(Pending, pending);
		// Newest first.
		SwapCollection(PendingBooks, pendingBooks
			.OrderByDescending(r => r.SuggestedAt == default ? DateTimeOffset.MinValue : r.SuggestedAt)
			.Select(r => new BookEditRequestItem
			{
				Id = r.Id, BookId = r.BookId,
				FieldsSummary = BookEditRequestItem.SummarizeFields(r.ProposedFieldsJson) ?? "Edits requested",
				Reason = r.Reason, SuggestedAt = r.SuggestedAt,
			}).ToList());

		// Mine: combine both request types; the pending ones can still be withdrawn
		var mineItems = mine
			.Select(r => new MyEditRequestItem
			{
				Id = r.Id,
				IsBook = false,
				SuggestedAt = r.SuggestedAt,
				Summary = r.ProposedText ?? "Edits requested",
				Reason = r.Reason,
				StatusLine = r.Status switch
				{
					EditRequestStatus.Rejected => "Declined",
					_ => r.Status.ToString()
				},
				IsPending = r.Status == EditRequestStatus.Pending,
			})
			.Concat(myBooks
				.Select(r => new MyEditRequestItem
				{
					Id = r.Id,
					IsBook = true,
					SuggestedAt = r.SuggestedAt,
					Summary = BookEditRequestItem.SummarizeFields(r.ProposedFieldsJson) ?? "Edits requested",
					Reason = r.Reason,
					StatusLine = r.Status switch
					{
						EditRequestStatus.Rejected => "Declined",
						_ => r.Status.ToString()
					},
					IsPending = r.Status == EditRequestStatus.Pending,
				}))
			.OrderByDescending(r => r.SuggestedAt)
			.ToList();
		SwapCollection(Mine, mineItems);
		// The counts are set here too, so they match the swapped lists even before UpdateDerived
		// runs.
		TotalPending = Pending.Count + PendingBooks.Count;
		MineCount = Mine.Count;
	}

	/// <summary>Recompute the counts and raise change notifications for the derived flags.</summary>
	private void UpdateDerived()
	{
		TotalPending = Pending.Count + PendingBooks.Count;
		MineCount = Mine.Count;
		OnPropertyChanged(nameof(IsReviewer));
		OnPropertyChanged(nameof(ShowReviewerEmpty));
		OnPropertyChanged(nameof(ShowMineEmpty));
		OnPropertyChanged(nameof(HasPagePending));
		OnPropertyChanged(nameof(HasBookPending));
	}

	/// <summary>Swap collection contents in place — views bound to it aren't recreated.</summary>
	private static void SwapCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
	{
		// Clearing then re-adding keeps the same collection instance. Each step still raises
		// CollectionChanged.
		target.Clear();
		foreach (var item in items) target.Add(item);
	}
}

/// <summary>Flat row for the "Mine" section — one entry rather than two parallel
/// collections, so each can be rendered through its own view or a merged one.</summary>
public sealed class MyEditRequestItem
{
	/// <summary>
	/// A page-request id or a book-request id, depending on IsBook.
	/// </summary>
	public Guid Id { get; init; }
	public bool IsBook { get; init; }
	public DateTimeOffset SuggestedAt { get; init; }
	public string Summary { get; init; } = string.Empty;
	public string? Reason { get; init; }
	public string StatusLine { get; init; } = string.Empty;
	public bool IsPending { get; init; }
}
