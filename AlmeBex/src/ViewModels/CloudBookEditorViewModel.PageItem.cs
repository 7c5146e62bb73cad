using System;
using System.Linq;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Uno.Extensions.Navigation;
using AlmeBex.Services;
using AlmeBex.Services.Editing;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;
using static AlmeBex.Core.Analytics.Languages;
using AlmeBex.Core.Editing;
using AlmeBex.Core.Localization;

namespace AlmeBex.ViewModels;

/// <summary>
/// Cloud-backed page editor for a book.
/// </summary>
public partial class CloudBookEditorViewModel : ObservableObject, IReadAloudTransport
{
    /// <summary>
    /// The RelayCommand generator exposes this to the view as StopReadingCommand.
    /// </summary>
    [RelayCommand]
    private void StopReading() => _player.Stop();

    /// <summary>
    /// Row in the page list.
    /// </summary>
    public partial class EditorPageItem : ObservableObject, IPageOrderItem
    {
        /// <summary>
        /// Also raises PageLabel, so the "Page N" label refreshes when the number changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PageLabel))]
        private int pageNumber;

        private string? syncedPinyin;
        private int pendingPinyinSourceCount;

        [ObservableProperty] private bool remotelyChanged;
        [ObservableProperty] private string? imageUrl;
        /// <summary>
        /// Also raises PreviewText, which returns ReferenceText, so bound previews refresh.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewText))] private string? referenceText;
        [ObservableProperty] private string? pinyin;
        private string? syncedTranslation;
        [ObservableProperty] private string? englishTranslation;
        [ObservableProperty] private bool skipped;
        private string? syncedReferenceText;
        private string? syncedPrintedEnglishTranslation;

        /// <summary>Human-facing label built from <see cref="PageNumber"/>.</summary>
        public string PageLabel => $"Page {PageNumber}";

        /// <summary>The stored page number, as the renumbering rules see it.</summary>
        int IPageOrderItem.Index { get => PageNumber; set => PageNumber = value; }

        /// <summary>The row's place in the page list as shown.</summary>
        public int Position { get; set; }

        /// <summary>True for the book's overview (cover) row rather than a page.</summary>
        public bool IsOverview { get; init; }

        public Guid PageId { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Cloud blob key of the page image; blank values are stored as null.
        /// </summary>
        public string? BlobPath
        {
            get => field;
            // Whitespace is trimmed too, so " covers/p1.png " is stored as "covers/p1.png" and "
            // " becomes null.
            set => field = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public string? PreviewText => ReferenceText;

        public string? PrintedPinyin
        {
            get => field;
            set => field = value;
        }

        /// <summary>
        /// The getter is private, so outside code can set this value but only this class can read
        /// it.
        /// </summary>
        public string? PendingTextSource { private get; set; }
        /// <summary>
        /// Like PendingTextSource, this can be set from outside but read only inside this class.
        /// </summary>
        public string? PendingPrintedPinyin { private get; set; }
    }

    /// <summary>
    /// One candidate in the import placement chooser.
    /// </summary>
    public sealed record ImportPlacementOption(PagePlacement Placement, string Label, bool IsDisruptive);
}
