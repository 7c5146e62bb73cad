/*
 * Resolves its view model from the app's service container, binds it as the page's data context
 * and reloads it on each navigation to the page. Click and tap handlers share a text export of the
 * weekly review, move to other pages by route name, hide a tapped element and record a telemetry
 * action. A failed share is shown through the view model's error message.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Services;
using AlmeBex.ViewModels;
using Uno.Extensions.Navigation;
using Velbelor.Telemetry;
namespace AlmeBex.Views
{
	public sealed partial class DashboardPage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private readonly global::AlmeBex.ViewModels.DashboardViewModel _vm;

		public DashboardPage()
		{
			InitializeComponent();
			_vm = App.Services.GetRequiredService<global::AlmeBex.ViewModels.DashboardViewModel>();
			DataContext = _vm;
		}

		protected override async void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			await _vm.LoadAsync();
		}

		private async void OnSharePageClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// The capture is saved first, and the returned path is then shared; a failure in
				// either step ends up in the catch below.
				var path = await ShareExportService.SaveTextAsync(ReportCaptureRoot, ShareExportService.BuildSafeFileName(ShareExportService.AlmeBexBrand, "weekly-review", "txt"));
				await ShareExportService.ShareFileAsync(path, ShareExportService.AlmeBexBrand + " weekly review");
			}
			catch (Exception ex)
			{
				_vm.ErrorMessage = $"Could not prepare weekly review share: {ex.Message}";
			}
		}

		private void OnReviewWaitingRecordingClick(object sender, RoutedEventArgs e)
		{
			global::System.Diagnostics.Trace.WriteLine("[NavDebug] OnReviewWaitingRecordingClick");
			// The reading page offers the waiting recording for review.
			// By route, so the dashboard doesn't depend on the reading page's type.
			_ = this.Navigator()?.NavigateRouteAsync(this, "Reading");
		}

		private void OnActivityTapped(object sender, TappedRoutedEventArgs e)
		{
			// Taps on senders that are not FrameworkElements, or on rows whose CanView is false,
			// do nothing.
			if (sender is not FrameworkElement element || element.DataContext is not ActivityRow { CanView: true } item)
			{
				return;
			}

			// A "XRequest" opens the route "X", that is the page XPage, with the request as its data.
			var route = item.DetailRequest!.GetType().Name;
			// For example, a request of type SessionRequest gives the route Session. The suffix
			// check is case-sensitive, and names without it are used unchanged.
			_ = this.Navigator()?.NavigateRouteAsync(this, route.EndsWith("Request", StringComparison.Ordinal) ? route[..^"Request".Length] : route, item.DetailRequest);
		}

		private void OnSuppressTapped(object sender, TappedRoutedEventArgs e)
		{
			if (sender is UIElement control)
			{
				// Collapsed also takes the element out of layout.
				control.Visibility = Visibility.Collapsed;
			}
		}

		private void OnViewClick(object sender, RoutedEventArgs e)
		{
			// This only records the click and does not navigate.
			App.Services.GetRequiredService<IVelbelorTelemetry>().TrackAction("Click", nameof(DashboardPage), "View");
		}
	}
}
