/*
 * Pulls its view model from the app's service container, loads it on navigation with a Guid
 * parameter, and sends the user either to family creation or, after sign-out, to sign-in.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.ViewModels;
namespace AlmeBex.Views
{
	public sealed partial class AcceptInvitePage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private readonly global::AlmeBex.ViewModels.AcceptInviteViewModel _vm;

		public AcceptInvitePage()
		{
			InitializeComponent();
			// Throws if the view model is not registered.
			_vm = App.Services.GetRequiredService<AcceptInviteViewModel>();
		}

		protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			// Any other parameter, including null, skips loading.
			if (e.Parameter is Guid)
			{
				await _vm.LoadAsync();
			}
		}

		private void OnGoToCreateFamily(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			Frame?.Navigate(typeof(CreateFamilyPage));
		}

		private async void OnSignOut(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			await ((App)Application.Current).SignOutAsync();
			// Runs after sign-out completes, and is skipped if the page has no Frame.
			Frame?.Navigate(typeof(SignInPage));
		}
	}
}
