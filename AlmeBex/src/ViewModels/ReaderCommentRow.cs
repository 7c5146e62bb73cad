using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;

namespace AlmeBex.ViewModels
{
    /// <summary>
    /// One comment as shown in the comment list: body, attribution, audience, and which actions
    /// the row allows. Every field is init-only, so an edit or delete builds a fresh row.
    /// </summary>
    public sealed class ReaderCommentRow : ObservableObject
    {
        /// <summary>
        /// Required init-only members must all be set in the object initializer, or the code does
        /// not compile.
        /// </summary>
        public required System.Guid Id { get; init; }
        /// <summary>
        /// This may be null, so callers cannot rely on a session being present.
        /// </summary>
        public required System.Guid? SessionId { get; init; }

        /// <summary>
        /// Init-only properties never raise change notifications, even on an ObservableObject.
        /// Showing new text means replacing the row.
        /// </summary>
        public required string Body { get; init; }
        public required string Attribution { get; init; }
        public required string AudienceText { get; init; }

        /// <summary>The row's raw audience and authorship kinds.</summary>
        public required CommentAudience Audience { get; init; }
        /// <summary>
        /// The raw kinds are kept next to the display strings, so logic can test the kinds instead
        /// of the text.
        /// </summary>
        public required CommentAuthorKind AuthorKind { get; init; }

        /// <summary>Whether the reader may edit this comment.</summary>
        public required bool CanEdit { get; init; }

        /// <summary>Whether the reader may delete this comment.</summary>
        public required bool CanDelete { get; init; }

        /// <summary>Whether this comment has been deleted.</summary>
        public required bool IsDeleted { get; init; }

        /// <summary>Text shown for a deleted comment.</summary>
        public string DeletedText { get; init; } = "Deleted";

        /// <summary>Whether the reader can be opened at this comment.</summary>
        public bool CanOpenReading { get; init; }

        /// <summary>Text describing what this comment is narrowed to; empty when it is not.</summary>
        public string NarrowedToText { get; init; } = "";

        // Labels for the row's action buttons, also used as their automation names.
        public ReaderCommentRow()
        {
        }

        /// <summary>A row for <paramref name="c"/>; <paramref name="teacherLabels"/> names the teachers it is aimed at.</summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public ReaderCommentRow(ReaderComment c, bool isFamilyManager, string[]? teacherLabels)
        {
            Id = c.Id;
            SessionId = c.SessionId;
            Body = c.Body ?? "";
            Attribution = c.AuthorName ?? "";
            AudienceText = c.Audience == CommentAudience.AuthorOnly ? "Only the author" : "Shared";
            Audience = c.Audience;
            AuthorKind = c.AuthorKind;
            CanEdit = c.IsLive;
            CanDelete = c.IsLive && isFamilyManager;
            IsDeleted = c.IsDeleted;
            NarrowedToText = teacherLabels is { Length: > 0 } ? "For " + string.Join(", ", teacherLabels) : "";
            Session = c.Anchor ?? default;
            _deleteVisible = CanDelete;
        }

        /// <summary>The comment's id, as the panel's delete and restore calls name it.</summary>
        public System.Guid CommentId => Id;

        /// <summary>What the comment is anchored to (a session, book or page).</summary>
        public CommentAnchor Session { get; init; }

        private bool _deleteVisible;
        private bool _restoreVisible;
        private string _undoCountdown = "";

        /// <summary>Whether the row offers Delete (it is live and may be deleted).</summary>
        public bool DeleteVisible { get => _deleteVisible; set => SetProperty(ref _deleteVisible, value); }

        /// <summary>Whether the row offers Restore (it was just deleted).</summary>
        public bool RestoreVisible { get => _restoreVisible; set => SetProperty(ref _restoreVisible, value); }

        /// <summary>The row's delete state line ("Removed", "Delete failed").</summary>
        public string UndoCountdown { get => _undoCountdown; set => SetProperty(ref _undoCountdown, value); }

        public string OpenReadingLabel => "Open the reader at this comment";
        public string EditLabel => "Edit this comment";
        public string DeleteLabel => "Delete this comment";
        public string RestoreLabel => "Restore this comment";
    }
}
