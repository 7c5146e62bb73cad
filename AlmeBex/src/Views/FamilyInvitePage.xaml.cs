/*
 * Lists and manages outstanding family invites. It resolves its view model from the app's service
 * container, binds to it, and reloads the outstanding invites on every navigation to the page. Row
 * buttons take the clicked FamilyInvite from their own DataContext and pass it to the view model
 * to copy its link, resend it, or revoke it after a confirmation dialog.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;

using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.ViewModels;

namespace AlmeBex.Views
{
	public sealed partial class FamilyInvitePage : global::Microsoft.UI.Xaml.Controls.Page
	{
		private readonly FamilyInviteViewModel _vm;

		public FamilyInvitePage()
		{
			this.InitializeComponent();
			// GetRequiredService throws if the view model is not registered, so the page cannot be
			// built without it.
			_vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<FamilyInviteViewModel>(App.Services);
			DataContext = _vm;
		}

		protected override async void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			await _vm.LoadOutstandingCommand.ExecuteAsync(null);
		}

		private void OnCopyInviteLinkClick(object sender, RoutedEventArgs e)
		{
			// The button sits in the invite's row, so its DataContext is that row's FamilyInvite.
			if ((sender as FrameworkElement)?.DataContext is FamilyInvite invite)
			{
				_vm.CopyInviteLink(invite);
			}
		}

		private async void OnResendInviteClick(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is not FamilyInvite invite)
				return;

			// Resending sends the invite email again to the row's address.
			_vm.InviteEmail = invite.Email;
			// Overwrites InviteEmail, replacing any address the user had typed into the send box.
			await _vm.SendEmailInviteCommand.ExecuteAsync(null);
		}

		private async void OnRevokeInviteClick(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is not FamilyInvite invite)
				return;

			// WinUI 3 dialogs need this page's XamlRoot to know where to appear.
			var dialog = new ContentDialog
			{
				Title = "Revoke Invite?",
				Content = $"Are you sure you want to revoke the invite for {invite.Email}? The recipient will no longer be able to join with this invite link.",
				PrimaryButtonText = "Revoke Invite",
				CloseButtonText = "Cancel",
				XamlRoot = this.XamlRoot
			};

			var result = await dialog.ShowAsync();
			// Cancel or dismissing the dialog leaves the invite untouched.
			if (result == ContentDialogResult.Primary)
			{
				await _vm.RevokeAsync(invite);
			}
		}
	}
}
