using System;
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
		}

		protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			// Only a Guid navigation parameter starts invite processing; a null or any other
			// parameter leaves the invite unprocessed.
			if (e.Parameter is Guid token)
			{
				await _vm.ProcessInviteAsync(token);
			}
		}

		private void OnGoToCreateFamily(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			Frame?.Navigate(typeof(CreateFamilyPage));
		}

		private async void OnSignOut(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// If sign-out throws, the navigation to the login page is skipped.
			await SupabaseService.SignOutAsync();
			Frame?.Navigate(typeof(LoginPage));
		}
	}
}
