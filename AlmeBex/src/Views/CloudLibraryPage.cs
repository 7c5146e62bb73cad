/*
 * Code-behind for the cloud library page. It resolves its view model and logger from App.Services,
 * makes the view model the DataContext, and reloads the library each time the page is navigated
 * to. Book-level handlers read the clicked LibraryBookItem from the sender's DataContext and
 * either open the editor or reading page through a deferred Frame navigation, or run the share
 * flow. That flow lists granted readers in a dialog, calls the sharing service and reports the
 * outcome through the view model's StatusMessage. Restoring the library also reloads it, but only
 * when the restore prompt reports success.
 */
#pragma warning disable 0105
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.ComponentModel;
using global::System.Runtime.CompilerServices;
using global::System.Diagnostics.CodeAnalysis;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Controls.Primitives;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Media.Animation;
using global::Microsoft.UI.Xaml.Navigation;
using global::Microsoft.UI.Xaml.Shapes;

using global::System;
using global::Microsoft.Extensions.DependencyInjection;
using global::Uno.Extensions.Navigation;
using global::Uno.Extensions.Navigation.UI;
using global::Windows.UI.Core;
using global::Microsoft.UI.Xaml.Navigation;
using global::Microsoft.Extensions.Logging;
using global::Uno.Extensions;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Media;
using global::AlmeBex.ViewModels;
using global::AlmeBex.Core.Assistant.Actions;
using global::AlmeBex.Core.CloudBackend.Models;
using global::AlmeBex.Views;
namespace AlmeBex.Views
{
	public sealed partial class CloudLibraryPage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private const double WideMinWidth = 1000d;
		private readonly global::AlmeBex.ViewModels.CloudLibraryViewModel _vm;
		private readonly global::Microsoft.Extensions.Logging.ILogger<CloudLibraryPage> _logger;
		private readonly global::Microsoft.UI.Xaml.DataTemplate _listItemWideTemplate;
		private readonly global::Microsoft.UI.Xaml.Controls.StackLayout _cardStackLayout;
		private string _currentWidthState;

		public CloudLibraryPage()
		{
			// The view model and logger are resolved before InitializeComponent so these fields
			// are already set while it runs.
			_vm = GetService<global::AlmeBex.ViewModels.CloudLibraryViewModel>();
			_logger = GetService<global::Microsoft.Extensions.Logging.ILogger<CloudLibraryPage>>();
			// Spacing of 8 goes between stacked cards. The layout is created once per page and
			// kept for its lifetime.
			_cardStackLayout = new global::Microsoft.UI.Xaml.Controls.StackLayout { Spacing = 8 };
			InitializeComponent();
			// OnPageLoaded is called directly here with a null sender and null args, so it must
			// never dereference either one.
			OnPageLoaded(null, null);
			DataContext = _vm;
		}

		/// <summary>
		/// GetRequiredService throws when the type is not registered, so a missing registration
		/// makes page construction fail rather than leaving a null field.
		/// </summary>
		private static T GetService<T>() where T : notnull => App.Services.GetRequiredService<T>();
		private void ApplyWidthState(double width)
		{
		}
		private void OnFiltersToggleChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
		}
		private void OnToolsToggleChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
		}
		private void UpdateActionsPanelVisibility()
		{
		}
		private void UpdateFiltersPanelVisibility()
		{
		}
		/// <summary>
		/// base.OnNavigatedTo runs before the load starts. Because the override is async void,
		/// navigation does not wait for LoadAsync; the method returns to its caller at the first
		/// await.
		/// </summary>
		protected override async void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			await _vm.LoadAsync();
		}
		private void OnEditClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// Any element whose DataContext is a LibraryBookItem can raise this, such as a button
			// inside an item template; other senders are ignored. The editor receives the wrapped
			// Model, not the list item.
			if ((sender as FrameworkElement)?.DataContext is CloudLibraryViewModel.LibraryBookItem item)
				NavigateDeferred(typeof(CloudBookEditorPage), item.Model);
		}
		/// <summary>
		/// A click on the text gap is handled exactly like an edit click.
		/// </summary>
		private void OnTextGapClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) => OnEditClick(sender, e);
		private void OnReadClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) => NavigateToBookAction(sender);
		private void OnCoverTapped(object sender, global::Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => NavigateToBookAction(sender);
		private void OnBookDoubleTapped(object sender, global::Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e) => NavigateToBookAction(sender);
		/// <summary>
		/// Read clicks, cover taps and double taps all end here. The reading page gets a
		/// ReadingNavigation built from the model's Id alone.
		/// </summary>
		private void NavigateToBookAction(object sender)
		{
			if ((sender as FrameworkElement)?.DataContext is CloudLibraryViewModel.LibraryBookItem item)
				NavigateDeferred(typeof(ReadingPage), new global::AlmeBex.Core.Pages.ReadingNavigation(item.Model.Id));
		}
		/// <summary>
		/// Importing a PDF only runs the view model's create-confirmation command, with a null
		/// parameter.
		/// </summary>
		private void OnImportPdfClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) => _vm.ConfirmCreateCommand.Execute(null);
		private void NavigateDeferred(System.Type pageType, object parameter)
		{
			// Navigation is queued on the page's DispatcherQueue instead of running inline, so it
			// happens after the current input event finishes. Frame is read when the callback
			// runs, so a page with no Frame at that point does nothing. The Boolean result of
			// TryEnqueue is discarded.
			_ = DispatcherQueue.TryEnqueue(() => Frame?.Navigate(pageType, parameter));
		}
		private async void OnRestoreLibraryClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// GetService returns null for an unregistered service, so the pattern match fails and
			// no prompt is shown. The library reloads only when ShowAsync returns true.
			if (App.Services.GetService<global::AlmeBex.Core.CloudBackend.Data.History.ILibraryHistoryService>() is { } history
				&& await RestoreLibraryPrompt.ShowAsync(history, _logger, XamlRoot))
				await _vm.LoadAsync();
		}
		private async void OnProcessBooksClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
		}
		private void OnDeleteClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
		}
		private async void OnShareWithStudentClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is not CloudLibraryViewModel.LibraryBookItem item) return;
			// Each granted reader is wrapped in a StudentChoice in the order the repository
			// returns them. This order is what lets the dialog's SelectedIndex pick the matching
			// choice later.
			var choices = (await GetService<global::AlmeBex.Core.CloudBackend.Data.Repositories.IReaderAccessGrantRepository>().ListMyGrantedReadersAsync()).Select(r => new StudentChoice(r)).ToList();
			// The ListView holds only the label strings, so a selection is mapped back to its
			// reader by index into choices.
			var list = new ListView { ItemsSource = choices.Select(c => c.Label).ToList() };
			// A null ShareLabel falls back to the fixed title "Share with student".
			var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = item.ShareLabel ?? "Share with student", Content = list, PrimaryButtonText = "Share", CloseButtonText = "Cancel" };
			// Cancelling, or pressing Share with nothing selected (SelectedIndex is -1), ends the
			// flow without sharing.
			if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedIndex < 0) return;
			// The share call gets a default cancellation token, so it cannot be cancelled from
			// this page.
			var shared = await GetService<global::AlmeBex.Core.CloudBackend.Enrichment.IBookSharingService>().ShareBookAsync(item.Model.Id, choices[list.SelectedIndex].Reader.ReaderId, default);
			// Failure is checked first, then AlreadyShared, then success. For example, a book
			// titled "Atlas" shared with a reader labelled "42" gives "Shared Atlas with 42.", or
			// "Atlas was already shared with 42." when it was shared before.
			_vm.StatusMessage = shared.IsFailed ? $"Couldn't share {item.Model.Title}." : shared.AlreadyShared ? $"{item.Model.Title} was already shared with {choices[list.SelectedIndex].Label}." : $"Shared {item.Model.Title} with {choices[list.SelectedIndex].Label}.";
		}
		private void OnPageLoaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
		}
		private void OnPageSizeChanged(object sender, global::Microsoft.UI.Xaml.SizeChangedEventArgs e)
		{
		}
		/// <summary>
		/// Pairs a granted reader with the text shown when choosing a student to share a book with.
		/// </summary>
		private sealed class StudentChoice
		{
			public StudentChoice(global::AlmeBex.Core.CloudBackend.Models.GrantedReader reader)
			{
				Reader = reader;
				// The null-conditional Trim keeps a missing email as null. IsNullOrWhiteSpace
				// below then treats null, empty and whitespace-only emails alike.
				var email = reader.ReaderEmail?.Trim();
				// A blank email falls back to the bare user id, e.g. "42". Otherwise the trimmed
				// email is followed by the id in parentheses, e.g. "<email> (42)", so readers with
				// the same email stay distinguishable.
				Label = string.IsNullOrWhiteSpace(email) ? reader.ReaderId.ToString() : $"{email} ({reader.ReaderId})";
			}
			/// <summary>
			/// Reader and Label are get-only and set once in the constructor, so a choice's label
			/// always matches its reader.
			/// </summary>
			public global::AlmeBex.Core.CloudBackend.Models.GrantedReader Reader
			{
				get;
			}
			public string Label
			{
				get;
			}
		}
	}
}
#pragma warning restore 0105
