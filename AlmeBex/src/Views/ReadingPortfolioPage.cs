/*
 * Hosts the reading portfolio and binds it to a view model resolved from the app's service
 * container. Loaded and SizeChanged both feed one width check that sorts the page into Wide,
 * Medium or Narrow. Each change of band is passed to the view model, and the Wide band also swaps
 * the reading-history item template. On navigation the view model is either initialized from a
 * passed request or loaded. Row handlers open session reports, delete listening sessions after
 * confirmation, and share a PNG snapshot.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Extensions.DependencyInjection;
using Uno.Extensions.Navigation;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class ReadingPortfolioPage : Page
{
	readonly AlmeBex.ViewModels.ReadingPortfolioViewModel _vm;

	/// <summary>
	/// A width of 1000 or more is Wide, 480 or less is Narrow, and anything between (for example
	/// 700) is Medium.
	/// </summary>
	const double WideMinWidth = 1000;
	const double NarrowHeaderMaxWidth = 480;

	/// <summary>
	/// Null until the first width check, so that first check always runs in full and reports its
	/// band to the view model.
	/// </summary>
	string _currentWidthState;

	readonly DataTemplate _historyWideTemplate;

	readonly DataTemplate _historyRowTemplate;

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public ReadingPortfolioPage()
	{
		// Must run first: the page resources read below come from the XAML.
		this.InitializeComponent();

		_historyWideTemplate = Resources["ReadingHistoryWideTemplate"] as DataTemplate;
		// Keeps the template declared in XAML so it can be put back when the page leaves the Wide
		// band.
		_historyRowTemplate = ReadingHistoryList.ItemTemplate;

		_vm = App.Services.GetRequiredService<ReadingPortfolioViewModel>();
		DataContext = _vm;

		// Before layout ActualWidth can be 0, so the set Width is used instead. An unset Width is
		// NaN, which fails both comparisons and gives Medium.
		Loaded += (_, _) =>
			ApplyWidthState(ActualWidth > 0 ? ActualWidth : Width);

		SizeChanged += (_, e) => ApplyWidthState(e.NewSize.Width);
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void ApplyWidthState(double width)
	{
		var state =
			width >= WideMinWidth ? "Wide" :
			width <= NarrowHeaderMaxWidth ? "Narrow" :
			"Medium";
		// Repeated resizes within one band stop here, so the template is not reassigned and the
		// view model is not notified again.
		if (state == _currentWidthState)
		{
			return;
		}

		var previousState = _currentWidthState;
		_currentWidthState = state;

		// Medium and Narrow share the row template, so the template changes only when entering or
		// leaving Wide.
		if (state == "Wide")
		{
			ReadingHistoryList.ItemTemplate = _historyWideTemplate;
		}
		else if (previousState == "Wide")
		{
			// moving out of the wide layout — restore the portrait list template.
			ReadingHistoryList.ItemTemplate = _historyRowTemplate;
		}

		// Let the VM adapt to the width state.
		_vm.UpdateWidthState(state);
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);
		// A request parameter leads to Initialize alone and skips LoadAsync.
		if (e.Parameter is ReadingPortfolioRequest request)
		{
			_vm.Initialize(request);
			return;
		}
		await _vm.LoadAsync();
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	async void OnSharePageClick(object sender, RoutedEventArgs e)
	{
		try
		{
			// The report-ready hook passes a null RoutedEventArgs, so it
			// shares through the same path as the button.
			var bytes = await _vm.EnsureSnapshotAsync();
			// A null or empty snapshot means there is nothing to share, so the method stops
			// without writing a file.
			if (bytes == null || bytes.Length == 0)
			{
				return;
			}

			// A missing session id is written as 0 in the file name.
			var sessionId = _vm.ReportSessionId ?? 0;
			var fileName = $"zr-report_{sessionId}_{DateTime.Now:yyyyMMdd-HHmmss}.png";

			var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
			await System.IO.File.WriteAllBytesAsync(path, bytes);
			await App.Services.GetRequiredService<AlmeBex.Services.IShareService>().ShareFilesAsync(
				[path],
				$"AlmeBex reading portfolio ({_vm.CurrentPageRangeLabel})",
				_vm.CurrentPageRangeLabel);

			// Saving runs only after sharing finishes; an exception at any step skips the steps
			// after it and is logged.
			await _vm.SaveImageAsync();
		}
		catch (Exception ex)
		{
			Serilog.Log.Warning(ex, "Portfolio share failed.");
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void OnViewOralClick(object sender, RoutedEventArgs e)
	{
		if (ViewPickerCombo != null)
		{
			// The picker index is set before navigating, and only when the combo exists.
			ViewPickerCombo.SelectedIndex = 1;
		}
		if ((sender as FrameworkElement)?.DataContext is OralHistoryRow row)
		{
			Frame.Navigate(typeof(OralSessionReportPage), row.Request);
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void OnViewListeningClick(object sender, RoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is ListeningHistoryRow row)
		{
			Frame.Navigate(typeof(ListeningSessionReportPage), row.Request);
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	async void OnDeleteListeningClick(object sender, RoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is not ListeningHistoryRow row)
		{
			return;
		}

		// The repository deletes without asking, so the page confirms first.
		var confirm = new ContentDialog
		{
			Title = "Delete listening session?",
			Content = $"{row.Title} · {row.Detail}",
			PrimaryButtonText = "Delete",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = XamlRoot,
		};
		// The default button is Close, so pressing Enter cancels; only the Delete button removes
		// the row.
		if (await confirm.ShowAsync() == ContentDialogResult.Primary)
		{
			await _vm.DeleteListeningAsync(row);
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void OnViewReadingClick(object sender, RoutedEventArgs e)
	{
		if (ViewPickerCombo != null)
		{
			ViewPickerCombo.SelectedIndex = 2;
		}
		OpenReadingDetail((sender as FrameworkElement)?.DataContext);
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void OnReadingDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is ReadingHistoryRow entry)
		{
			OpenReadingDetail(entry);
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void OpenReadingDetail(object dataContext)
	{
		// Needs both a reading row and a selected reader; otherwise it does nothing.
		if (dataContext is not ReadingHistoryRow entry
			|| _vm.SelectedReader is not { } reader)
		{
			return;
		}

		try
		{
			// A missing CaptureId is sent as Guid.Empty.
			var request = new BookReportRequest(reader.Id, entry.CaptureId ?? Guid.Empty, reader.Name, entry.BookTitle, entry.SessionId);
			// The task is discarded, so the try catches only what is thrown while starting
			// navigation; a null navigator makes this a no-op.
			_ = this.Navigator()?.NavigateRouteAsync(this, "ReadingReport", request);
		}
		catch (Exception ex)
		{
			Serilog.Log.Debug(ex,
				"Portfolio → detail navigation helper threw.");
		}
	}
}
