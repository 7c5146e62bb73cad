using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Services;
using AlmeBex.ViewModels;
namespace AlmeBex.Views
{
	public sealed partial class DashboardPage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private readonly global::AlmeBex.ViewModels.DashboardViewModel _vm;

		public DashboardPage()
		{
			InitializeComponent();
		}

		protected override async void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			await _vm.LoadAsync();
			// Cleared only after the awaited load, so the pending context stays set for the whole
			// load.
			_vm.ClearPendingNavigationContext();
		}

		private async void OnSharePageClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var path = await ShareExportService.SaveTextAsync(ReportCaptureRoot, ShareExportService.BuildSafeFileName(ShareExportService.AlmeBexBrand, "weekly-review", "txt"));
				await ShareExportService.ShareFileAsync(path, ShareExportService.AlmeBexBrand + " weekly review");
			}
			catch (Exception ex)
			{
				// This is an async void handler, so failures become a view-model message rather
				// than escaping to the UI thread.
				_vm.ErrorMessage = $"Could not prepare weekly review share: {ex.Message}";
			}
		}

		private void OnReviewWaitingRecordingClick(object sender, RoutedEventArgs e)
		{
			global::System.Diagnostics.Trace.WriteLine("[NavDebug] OnReviewWaitingRecordingClick");
			_ = _vm.ReviewWaitingRecordingAsync();
		}

		private void OnActivityTapped(object sender, TappedRoutedEventArgs e)
		{
			if (sender is not FrameworkElement element || element.DataContext is not DashboardActivityItem item || item.OpenCommand == null || !item.OpenCommand.CanExec || item.RecordingId is null)
			{
				return;
			}

			// Set before Exec so the highlight id is already in place when the open command runs.
			_vm.PendingHighlightRecordingId = item.RecordingId;
			item.OpenCommand.Exec();
		}

		private void OnSuppressTapped(object sender, TappedRoutedEventArgs e)
		{
			if (sender is UIElement control)
			{
				// Hides only the tapped row element; the bound data is unchanged.
				control.Visibility = Visibility.Collapsed;
			}
		}

		private void OnViewClick(object sender, RoutedEventArgs e)
		{
			Services.UnoTelemetry.TrackAction("Click", "View");
		}
	}
}
