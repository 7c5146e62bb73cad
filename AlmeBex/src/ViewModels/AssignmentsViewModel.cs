using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;
using AlmeBex.Core.Text;

namespace AlmeBex.ViewModels;

/// <summary>
/// MVVM backing for <c>AssignmentsPage</c> — the cloud-mode teacher / tutor /
/// parent landing surface for seeing every assignment involving the
/// signed-in user (set by them, or directed at them).
///
/// Rows are grouped into three ordered sections: In-Progress / Queued /
/// Done-or-Cancelled, then sorted by due date (nearest first) within each
/// section.
///
/// Command surface (each handed off to a platform overlay where one
/// exists — the overlay wires in the host project):
/// <list type="bullet">
///   <item><description><see cref="NewAssignmentCommand"/> — tutor/teacher compose a new assignment.</description></item>
///   <item><description><see cref="EditAssignmentCommand"/> — compose prefilled from the row, edit and save in place.</description></item>
///   <item><description><see cref="StartCommand"/> — actions on or launching that study item.</description></item>
///   <item><description><see cref="ToggleDoneCommand"/> — stamps / clears done_at on a daily item.</description></item>
///   <item><description><see cref="RemoveCommand"/> — permanent removal with a confirm dialog.</description></item>
///   <item><description><see cref="RestoreCommand"/> — brings back from cancelled, state recomputed from the underlying book.</description></item>
/// </list>
/// </summary>
public partial class AssignmentsViewModel : ObservableObject
{
    private readonly IAssignmentRepository _assignments;
    private readonly IUserRepository _users;
    private readonly IBookRepository _books;
    private readonly IPageRepository _pages;
    /// <summary>
    /// Optional: null when the host registers no grant repository. Callers must check for null
    /// before listing granted readers.
    /// </summary>
    private readonly IReaderAccessGrantRepository? _grants;
    private readonly IAuthService _auth;
    private readonly ILogger<AssignmentsViewModel> _logger;
    private readonly DispatcherQueue _dispatcher;

    // Backing collection — rebuilt on every Load. The view binds grouped
    // sections derived from this.
    private readonly ObservableCollection<AssignmentRow> _items = [];

    // Readers the teacher can address from the compose sheet — the signed-in
    // account first, then those who granted it access. Refilled on each Load.
    private readonly ObservableCollection<ReaderOption> _readers = [];

    // Set around a programmatic Readers/SelectedReader rebuild so the resulting
    // Selection reset doesn't re-trigger a Load.
    private bool _suppressReload;

    /// <summary>
    /// Hand-written backing field rather than [ObservableProperty], so the setter can consult
    /// _suppressReload before reloading.
    /// </summary>
    private ReaderOption? selectedReader;

    /// <summary>
    /// grants is last and defaults to null, so hosts and tests without access grants can still
    /// construct this.
    /// </summary>
    public AssignmentsViewModel(
        IAssignmentRepository assignments,
        IUserRepository users,
        IBookRepository books,
        IPageRepository pages,
        IAuthService auth,
        ILogger<AssignmentsViewModel> logger,
        IReaderAccessGrantRepository? grants = null)
    {
        _assignments = assignments;
        _users = users;
        _books = books;
        _pages = pages;
        _auth = auth;
        _logger = logger;
        _grants = grants;
        // Captures the queue of the constructing thread, so the view model must be built on the UI
        // thread. On a thread without a dispatcher queue this returns null, and QueueRefresh would
        // then fail on first use.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    /// <summary>
    /// True for tutor/teacher accounts — the only roles allowed to create
    /// new assignments. The compose button is hidden otherwise.
    /// </summary>
    [ObservableProperty]
    public partial bool CanAssign { get; set; }

    /// <summary>
    /// True when the signed-in account can address an assignment at someone
    /// else. A plain reader has no one to choose, so the compose sheet stays
    /// single-reader and the picker row is suppressed.
    /// </summary>
    [ObservableProperty]
    public partial bool CanPickReader { get; set; }

    [ObservableProperty]
    public partial bool ShowCancelled { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    /// <summary>
    /// The reader the compose sheet addresses the new assignment to. Defaults
    /// to the signed-in account; choosing another (a linked student) sends
    /// the new assignment under that student's account. Changing it reloads
    /// the list.
    /// </summary>
    public ReaderOption? SelectedReader
    {
        get => selectedReader;
        set
        {
            // SetProperty returns false when the new value equals the current one. ReaderOption is
            // a record, so an option with the same Id, Name and Granted counts as unchanged and
            // triggers neither a notification nor a reload.
            if (!SetProperty(ref selectedReader, value))
            {
                return;
            }

            // During a programmatic rebuild of Readers, the selection reset must not start a
            // second Load while the first is still filling the lists.
            if (!_suppressReload)
            {
                // This is fire-and-forget: the setter returns before the reload runs. If the queue
                // has shut down, TryEnqueue returns false and no reload happens.
                QueueRefresh();
            }
        }
    }

    /// <summary>
    /// Creates an assignment through on-device composition: shows the sheet
    /// locally, then persists then refreshes. Wired by the host project at
    /// startup. The function receives the teacher's id (so the sheet can
    /// filter content to books/pages they own or tutor) and returns null if
    /// the user cancelled.
    /// </summary>
    public Func<Guid, IReadOnlyList<Book>, Task<NewAssignment?>>? ComposeAssignmentAsync { get; set; }

    /// <summary>
    /// Edits an existing row through on-device composition: the sheet opens
    /// prefilled with the row's current content / sections / due date / note,
    /// the user edits and saves, and the change is persisted then refreshed.
    /// The row must not be Done or Cancelled — the command guard blocks both
    /// states before this runs.
    /// </summary>
    public Func<AssignmentRow, Task<AssignmentEdit?>>? ComposeAssignmentEditAsync { get; set; }

    /// <summary>
    /// Confirms a removal. Returns true if the user agreed.
    /// </summary>
    public Func<AssignmentRow, Task<bool>>? ConfirmRemoveAsync { get; set; }

    /// <summary>
    /// Initiates a study item from the card — from a locally assigned item,
    /// or launching the session helper for a book on its owner's device. The
    /// platform application wires this up; null in tests / unit-test contexts.
    /// </summary>
    public Action<AssignmentRow>? StartActivity { get; set; }

    /// <summary>
    /// The full backing data set (every teacher/seat assignment, regardless
    /// of which section each row sorts into).
    /// </summary>
    public ObservableCollection<AssignmentRow> Items => _items;

    /// <summary>
    /// Exposed as the same instance for the view model's lifetime. Bindings stay attached because
    /// Load refills it in place instead of replacing it.
    /// </summary>
    public ObservableCollection<ReaderOption> Readers => _readers;

    /// <summary>
    /// Composes a new assignment through the host's sheet (offered the family's books) for the
    /// selected reader, saves it and reloads the list.
    /// </summary>
    [RelayCommand]
    private async Task NewAssignmentAsync()
    {
        if (!CanAssign || ComposeAssignmentAsync is null || _auth.CurrentUserId is not { } teacherId) return;
        try
        {
            var books = await _books.GetForCurrentUserAsync();
            if (await ComposeAssignmentAsync(SelectedReader?.Id ?? teacherId, books) is not { } request) return;
            await _assignments.CreateAsync(request);
            StatusMessage = "Assignment set.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating an assignment failed");
            ErrorMessage = "Couldn't set that assignment. Try again.";
        }
    }

    /// <summary>
    /// Queues a reload of the list on the dispatcher.
    /// </summary>
    private void QueueRefresh() => _dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () => _ = LoadAsync());

    /// <summary>
    /// Refills the reader choices (the signed-in account, then the readers who granted it access)
    /// and the selected reader's assignments, nearest due date first.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var me = _auth.CurrentUserId ?? Guid.Empty;
            CanAssign = _auth.CurrentRole is UserRole.Teacher or UserRole.Parent or UserRole.Adult or UserRole.Admin;
            var granted = _grants is null ? [] : await _grants.ListMyGrantedReadersAsync();
            _suppressReload = true;
            try
            {
                var current = SelectedReader?.Id ?? me;
                _readers.Clear();
                _readers.Add(new ReaderOption(me, _auth.CurrentDisplayName ?? "Me", Granted: false));
                foreach (var reader in granted.Where(r => r.ReaderId != me))
                    _readers.Add(new ReaderOption(reader.ReaderId, reader.DisplayName, Granted: true));
                SelectedReader = _readers.FirstOrDefault(r => r.Id == current) ?? _readers[0];
            }
            finally
            {
                _suppressReload = false;
            }
            CanPickReader = _readers.Count > 1;

            var assignments = await _assignments.ListForReaderAsync(SelectedReader!.Id, ShowCancelled);
            var today = DateOnly.FromDateTime(DateTime.Today);
            _items.Clear();
            foreach (var row in assignments
                         .Select(a => new AssignmentRow(a, today, canAssign: CanAssign, canActOnReader: SelectedReader.Id == me, bookTitle: a.BookTitle))
                         .OrderBy(r => r.State)
                         .ThenBy(r => r.Model.DueOn ?? DateOnly.MaxValue))
                _items.Add(row);
            IsEmpty = _items.Count == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load assignments");
            ErrorMessage = "Couldn't load assignments. Check your connection and try again.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A reader the compose sheet can address: the signed-in account or one
    /// who granted it access.
    /// </summary>
    public sealed partial record ReaderOption(Guid Id, string Name, bool Granted);

    /// <summary>
    /// One assignment as shown in the list.
    /// </summary>
    public sealed class AssignmentRow
    {
        public AssignmentRow(
            Assignment model,
            DateOnly today,
            string? lessonLabel = null,
            bool canAssign = false,
            bool canActOnReader = true,
            string? bookTitle = null)
        {
            // Model is kept as given. The row reads its state and labels from it rather than from
            // the list.
            Model = model;
            BookTitle = bookTitle;
            State = model.IsCancelled ? AssignmentState.Cancelled
                : model.IsComplete ? AssignmentState.Done
                : model.TimesDone > 0 ? AssignmentState.InProgress
                : AssignmentState.Queued;
            Title = lessonLabel is null ? AssignmentKinds.DisplayName(model.Kind) : $"{AssignmentKinds.DisplayName(model.Kind)} · {lessonLabel}";
            Progress = model.TargetScorePct is { } score
                ? $"{model.TimesDone} of {model.TargetCount} done, {score:0}% or more"
                : $"{model.TimesDone} of {model.TargetCount} done";
            IsOverdue = model.DueOn < today && State is AssignmentState.Queued or AssignmentState.InProgress;
            Due = model.DueOn is { } due ? (IsOverdue ? $"Was due {due:MMM d}" : $"Due {due:MMM d}") : null;
            SetBy = string.IsNullOrWhiteSpace(model.AuthorName) ? null : $"Set by {model.AuthorName}";
            ManualNote = model.CompletedManually && model.ManuallyDoneByName is { } doneBy ? $"Ticked done by {doneBy}" : model.Note;
            NeedsNewerVersion = !Enum.IsDefined(model.Kind);
            // The reader does the work (it opens the book) and ticks it; the one who set it edits or removes it.
            CanStart = canActOnReader && !NeedsNewerVersion && State is AssignmentState.Queued or AssignmentState.InProgress
                && (model.BookId is not null || AssignmentKinds.IsLittleSentences(model.Kind));
            CanTick = canActOnReader && State is not AssignmentState.Cancelled;
            TickLabel = State == AssignmentState.Done ? "Not done yet" : "Mark done";
            CanRemove = canAssign && State is not AssignmentState.Cancelled;
            RemoveLabel = "Remove";
            RestoreLabel = "Restore";
            CanEdit = canAssign && State is AssignmentState.Queued or AssignmentState.InProgress;
            EditLabel = "Edit";
            StateLabel = State switch
            {
                AssignmentState.InProgress => "In progress",
                AssignmentState.Queued => "To do",
                AssignmentState.Done => "Done",
                _ => "Removed",
            };
        }

        public Assignment Model { get; }

        public string? BookTitle { get; }

        public AssignmentState State { get; }

        public string? Title { get; }

        public string? Progress { get; }

        public string? Due { get; }

        public string? SetBy { get; }

        public string? ManualNote { get; }

        public bool CanStart { get; }

        public bool CanTick { get; }

        public bool CanRemove { get; }

        public bool CanEdit { get; }

        public bool NeedsNewerVersion { get; }

        public string? TickLabel { get; }

        public string? RemoveLabel { get; }

        public string? RestoreLabel { get; }

        public string? EditLabel { get; }

        public bool IsOverdue { get; }

        /// <summary>
        /// Derived from State, so it always agrees with the section the row sorts into.
        /// </summary>
        public bool IsDone => State == AssignmentState.Done;

        /// <summary>
        /// Rows in this state sort into the Done-or-Cancelled section.
        /// </summary>
        public bool IsCancelled => State == AssignmentState.Cancelled;

        public string? StateLabel { get; }
    }
}
