using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.ViewModels;

/// <summary>
/// Drives the inline comments panel on the Reader page. Pure and
/// cloud-only:
///  - add a comment to a piece of content. The anchor names which content it
///    belongs to (null = general); the audience preset picks who it is
///    shared with;
///  - edit your own comments;
///  - toggle to show the deleted ones;
///  - when the content is linked to teachers, a "Teacher" picker chooses who
///    they are aimed at.
/// Content itself is fetched by the page, so this stays a small,
/// independently testable unit.
/// </summary>
public sealed partial class ReaderCommentsSession : ObservableObject
{
    private readonly IReaderCommentRepository _comments;
    private readonly Guid _readerId;
    private readonly CommentAnchor? _anchor;
    private readonly CommentAuthorKind? _authorKind;
    private readonly ILogger _logger;
    private readonly bool _isFamilyManager;
    private readonly bool _canOpenReading;
    private IReadOnlyList<CommentVisibilityOption> _presets;
    private ReaderCommentRow? _editing;

    /// <summary>Raised after a comment was added or changed.</summary>
    public event EventHandler? Mutated;

    /// <summary>Raised with the comment whose passage should be opened in Reading.</summary>
    public event EventHandler<Guid>? ReadingRequested;

    /// <summary>The live (not deleted) comments, newest first.</summary>
    public ObservableCollection<ReaderCommentRow> Rows { get; } = [];

    /// <summary>The deleted comments (shown greyed out when the toggle is on).</summary>
    public ObservableCollection<ReaderCommentRow> DeletedRows { get; } = [];

    /// <summary>
    /// Who the next comment is aimed at, above the wording. Empty (and
    /// hidden) unless this content is linked to teachers.
    /// </summary>
    public ObservableCollection<CommentTeacherOption> TeacherTargets { get; } = [];

    /// <summary>Whether the "Teacher" picker is shown at all (linked content only).</summary>
    public bool ShowTeacherTargets => TeacherTargets.Any(t => t.TeacherId is not null);

    /// <summary>Heading over the "Teacher" picker - "Is for:" on a learner's own view.</summary>
    public string TeacherTargetsLabel =>
        _authorKind == CommentAuthorKind.Learner ? "Is for:" : "Teacher";

    /// <summary>
    /// "Type of comment" labels, one per preset.
    /// </summary>
    public ObservableCollection<string> AudienceOptions { get; } = [];

    /// <summary>
    /// Whether this account may comment at all.
    /// </summary>
    public bool CanComment { get; }

    /// <summary>
    /// Family managers always see the panel, even when empty; everyone else sees it only while
    /// there is at least one live comment. Deleted comments never count.
    /// </summary>
    public bool IsVisible => _isFamilyManager || Rows.Count > 0;
    public bool HasComments => Rows.Count > 0;
    public bool HasDeleted => DeletedRows.Count > 0;
    public bool IsEditing => _editing is not null;
    public string SubmitLabel => _editing is null ? "Add comment" : "Save";
    public string CancelLabel => _editing is null ? "Close" : "Cancel";
    public string ShowDeletedLabel { get; } = "Show deleted";
    
    public string EmptyText => HasComments ? "" : """
        No comments yet. Ask your teacher to leave a note for you so you can look back at it later, or add one yourself.
        """.ReplaceLineEndings(" ");

    [ObservableProperty] private string newBody = "";
    [ObservableProperty] private int selectedAudienceIndex;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool showDeleted;

    /// <summary>
    /// Wire up for one reader + content anchor. The page calls
    /// <see cref="Apply"/> with the (cloud-fetched) comments afterwards.
    /// </summary>
    public ReaderCommentsSession(IReaderCommentRepository comments, Guid readerId,
        CommentAnchor? anchor, CommentAuthorKind? authorKind,
        Guid? currentUserId, bool isFamilyManager, bool canOpenReading = false,
        ILogger? logger = null)
    {
        _comments = comments;
        _readerId = readerId;
        _anchor = anchor;
        _authorKind = authorKind;
        _isFamilyManager = isFamilyManager;
        _canOpenReading = canOpenReading;
        // Fall back to a no-op logger so _logger is never null.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // CanComment and the presets are fixed here from authorKind and never change for this
        // session.
        CanComment = CommentVisibility.CanComment(authorKind);
        _presets = CommentVisibility.Presets(authorKind);
        foreach (var p in _presets) AudienceOptions.Add(p.Label);
    }

    /// <summary>
    /// Point the teacher picker at this content's linked teachers.
    /// </summary>
    public void SetLinkedTeachers(IEnumerable<(Guid TeacherId, string Name)> teachers)
    {
        // Clear first so repeated calls replace the list rather than append to it.
        TeacherTargets.Clear();
        // "Not specified": the audience preset still picks who sees it.
        TeacherTargets.Add(new(null, "Not specified"));
        foreach (var (teacherId, name) in teachers)
            TeacherTargets.Add(new(teacherId, name));
        // Both are computed properties, so they must be raised by hand.
        OnPropertyChanged(nameof(ShowTeacherTargets));
        OnPropertyChanged(nameof(TeacherTargetsLabel));
    }

    /// <summary>
    /// Split the anchored comments into the live and the deleted lists.
    /// </summary>
    public void Apply(IReadOnlyList<ReaderComment> all,
        IReadOnlyList<ReaderCommentTarget>? targets = null)
    {
        // Targets without a teacher are dropped, a missing name reads "A teacher", and repeated
        // names collapse to one. Comments with no teacher targets get null labels.
        var labelsByComment = (targets ?? [])
            .Where(t => t.TeacherId != Guid.Empty)
            .GroupBy(t => t.CommentId)
            .ToDictionary(g => g.Key,
                g => g.Select(t => t.TeacherName ?? "A teacher").Distinct().ToArray());

        // Both lists are rebuilt from scratch, so each Apply replaces the previous result.
        Rows.Clear();
        DeletedRows.Clear();

        foreach (var c in all)
        {
            var row = new ReaderCommentRow(c, _isFamilyManager,
                labelsByComment.TryGetValue(c.Id, out var labels) ? labels : null);
            (row.IsDeleted ? DeletedRows : Rows).Add(row);
        }

        // These depend on the collection counts and do not notify on their own.
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(HasComments));
        OnPropertyChanged(nameof(HasDeleted));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// Put an existing comment into edit mode - the composer becomes its
    /// editor, until saved or <see cref="CancelEdit"/>ed.
    /// </summary>
    public void BeginEdit(ReaderCommentRow row)
    {
        // This overwrites any unsent draft in the composer.
        _editing = row;
        NewBody = row.Body;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(CancelLabel));
    }

    [RelayCommand]
    private async Task Submit()
    {
        // The command itself stays enabled, so the permission check is done here.
        if (!CanComment) return;
        // Whitespace-only input is ignored, and the trimmed text is what gets stored.
        var body = NewBody.Trim();
        if (body.Length == 0) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // While editing, the audience preset and anchor are not sent; only the body changes.
            if (_editing is { } target)
            {
                await _comments.EditAsync(target.Id, body);
                // Edit mode ends, and the composer is cleared, only after the edit succeeds. On
                // failure the text stays so the user can retry.
                NewBody = "";
                BeginEditCleanup();
            }
            else
            {
                // An out-of-range index, such as -1 or an empty preset list, returns silently. The
                // finally block still clears IsBusy.
                if (SelectedAudienceIndex < 0 || SelectedAudienceIndex >= _presets.Count) return;
                await _comments.AddAsync(_readerId, body, _anchor, _presets[SelectedAudienceIndex].Audience);
                // The composer is cleared only after a successful add.
                NewBody = "";
            }
            // This is skipped whenever the repository call throws.
            Mutated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Cancel discards the text in both add and edit mode.
        NewBody = "";
        BeginEditCleanup();
    }

    private void BeginEditCleanup()
    {
        _editing = null;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(CancelLabel));
    }

    [RelayCommand]
    private void ToggleDeleted() => ShowDeleted = !ShowDeleted;

    /// <summary>How many live comments there are.</summary>
    public int Count => Rows.Count;

    /// <summary>The reading (session) these comments are anchored to; null when not anchored to one.</summary>
    public Guid? ReadingId => _anchor is { Kind: CommentAnchorKind.Session } anchor ? anchor.Id : null;

    /// <summary>
    /// A copy for an editor to work on: the same reader, anchor and permissions, the same comments, and the
    /// same listeners, so a save there is seen where this session is.
    /// </summary>
    public ReaderCommentsSession Clone()
    {
        var copy = new ReaderCommentsSession(_comments, _readerId, _anchor, _authorKind, null, _isFamilyManager,
            _canOpenReading, _logger);
        foreach (var row in Rows) copy.Rows.Add(row);
        foreach (var row in DeletedRows) copy.DeletedRows.Add(row);
        foreach (var target in TeacherTargets) copy.TeacherTargets.Add(target);
        copy.SelectedAudienceIndex = SelectedAudienceIndex;
        copy.Mutated = Mutated;
        copy.ReadingRequested = ReadingRequested;
        return copy;
    }

    /// <summary>
    /// Soft-deletes a comment on <paramref name="readingId"/>'s comments. Nothing reloads: the panel keeps the row
    /// in place with its Restore button.
    /// </summary>
    public async Task DeleteCommentAsync(Guid? readingId, Guid commentId)
    {
        await _comments.DeleteAsync(commentId);
    }

    /// <summary>Brings soft-deleted comments on <paramref name="readingId"/>'s comments back.</summary>
    public async Task RestoreCommentsAsync(Guid? readingId, IEnumerable<Guid> commentIds)
    {
        foreach (var id in commentIds)
            await _comments.RestoreAsync(id);
    }

    /// <summary>
    /// Jump to the Reading passage a comment was anchored to - the bridge
    /// back to the book it's about.
    /// </summary>
    public void RequestReading(ReaderCommentRow row)
    {
        // Nothing is raised unless the session was created with canOpenReading.
        if (!_canOpenReading) return;
        ReadingRequested?.Invoke(this, row.Id);
    }
}
