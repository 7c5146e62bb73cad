/*
 * Code-behind for a notifications page: it takes its view model from the app's service provider
 * and loads it shortly after navigation. Button and list clicks go to the view model's
 * mark-as-read commands, and a clicked notification with a linked article opens that article
 * afterwards.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class NotificationsPage : Microsoft.UI.Xaml.Controls.Page
{
	private readonly NotificationsViewModel _vm;

	public NotificationsPage()
	{
		// GetRequiredService throws if no view model is registered, so the page cannot be built
		// without one.
		_vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<NotificationsViewModel>(App.Services);
		this.InitializeComponent();
		DataContext = _vm;
	}

	protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);
		// Loading starts 50 ms after base navigation handling and finishes after OnNavigatedTo has
		// already returned to the frame.
		await Task.Delay(50);
		await _vm.LoadAsync();
	}

	private async void OnMarkReadClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
	{
		await _vm.MarkAllAsReadCommand.ExecuteAsync(null);
	}

	private async void OnMarkOneReadClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
	{
		// A button inside a list row inherits that row's item as its DataContext, and any other
		// sender or context is ignored.
		if ((sender as Microsoft.UI.Xaml.FrameworkElement)?.DataContext is AlmeBex.ViewModels.NotificationItem item)
			await _vm.MarkAsReadCommand.ExecuteAsync(item);
	}

	private async void OnNotificationClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
	{
		if (e.ClickedItem is not AlmeBex.ViewModels.NotificationItem item)
		{
			return;
		}

		// The item is marked read first, whether or not it links to an article.
		await _vm.MarkAsReadCommand.ExecuteAsync(item);

		if (item.ArticleGuid is not null)
		{
			// When App.NavigateToArticle is set it opens the article; otherwise this page's Frame
			// shows it on the help page, and nothing opens if the page has no Frame.
			if (App.NavigateToArticle is { } nav)
			{
				nav(item.ArticleGuid);
			}
			else
			{
				Frame?.Navigate(typeof(HelpPage), item.ArticleGuid.ToString());
			}
		}
	}
}

internal static class OnboardingExit
{
}
