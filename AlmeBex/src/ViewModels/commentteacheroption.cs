using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels
{
    /// <summary>
    /// One teacher row for the comment dialog's picker. Observable: the dialog keeps the same
    /// option instances and flips <c>IsSelected</c>.
    /// </summary>
    public sealed partial class CommentTeacherOption : ObservableObject
    {
        /// <summary>Null for "not specified".</summary>
        public required System.Guid? TeacherId { get; init; }
        public required string DisplayName { get; init; }

        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public CommentTeacherOption(System.Guid? teacherId, string displayName)
        {
            TeacherId = teacherId;
            DisplayName = displayName;
        }
        /// <summary>
        /// The generated IsSelected raises PropertyChanged, so toggling it updates bound controls
        /// in place.
        /// </summary>
        [ObservableProperty] private bool isSelected;
    }
}
