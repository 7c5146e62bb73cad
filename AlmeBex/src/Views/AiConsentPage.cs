using Uno.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System;
using Microsoft.Extensions.Logging;
using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Ai;
using Microsoft.Extensions.DependencyInjection;

namespace AlmeBex.Views;

/// <summary>
/// First-run AI disclosure and consent, shown before any personal data
/// leaves the device.
/// </summary>
public sealed partial class AiConsentPage : Page
{
	private readonly AlmeBex.Core.CloudBackend.Ai.IAiConsentService _consent;
	private readonly global::Microsoft.Extensions.Logging.ILogger<AiConsentPage> _logger;

	public AiConsentPage()
	{
		InitializeComponent();
		_consent = App.Services.GetRequiredService<AlmeBex.Core.CloudBackend.Ai.IAiConsentService>();
		_logger = App.Services.GetRequiredService<global::Microsoft.Extensions.Logging.ILogger<AiConsentPage>>();
	}

	protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
	{
		// Already agreed (or nothing to send) → straight through.
		if (_consent.Source != AiConsentSource.Unknown)
		{
			// Leaves without rendering, so a user who doesn't need to consent never sees the
			// recipient list.
			Continue();
			return;
		}

		Render();
	}

	private void Render()
	{
		// Cleared first because the page can be navigated to again. Without it, each visit would
		// append a duplicate set of recipient chips.
		RecipientList.Children.Clear();

		foreach (var recipient in AiDisclosure.Recipients)
		{
			var chip = new StackPanel { Style = (Style)Application.Current.Resources["ConsentChip"] };
			chip.Children.Add(new TextBlock
			{ Text = recipient.Name, Style = (Style)Application.Current.Resources["ConsentChipTitle"] });
			chip.Children.Add(new TextBlock
			{ Text = recipient.Receives, Style = (Style)Application.Current.Resources["ConsentChipWhat"] });
			RecipientList.Children.Add(chip);
		}
	}

	private void OnAllow(object sender, RoutedEventArgs e)
	{
		SetBusy(true);
		// Both buttons are disabled first, so a second tap can't start another grant while this
		// one is pending. The task is not awaited here.
		_ = AllowAsync();
	}

	private async Task AllowAsync()
	{
		var granted = await GrantConsentAsync();
		if (!granted)
		{
			ErrorText.Text =
			"Couldn’t record your choice. Please check your connection and try again.";
			ErrorText.Visibility = Visibility.Visible;
			// Re-enables both buttons so the user can retry or decline. The error text stays
			// visible until the next attempt hides it.
			SetBusy(false);
			return;
		}

		Continue();
	}

	private void OnDecline(object sender, RoutedEventArgs e)
	{
		// AI stays off; nothing is sent or stored. Keep in-app features
		// local-only until the user opts in from settings.
		_ = DeclineAsync();
		Continue();
	}

	/// <summary>Records the grant; false when it could not be recorded.</summary>
	private async Task<bool> GrantConsentAsync()
	{
		try
		{
			await _consent.SaveAsync(true);
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "AI consent could not be recorded");
			return false;
		}
	}

	private async Task DeclineAsync()
	{
		try
		{
			await _consent.SaveAsync(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "AI consent decline could not be recorded");
		}
	}

	private void Continue()
	{
		if (this.Frame.CanGoBack)
		{
			this.Frame.GoBack();
		}
		else
		{
			// No prior page in the back stack (e.g. a fresh install with no
			// nav history): route to the library.
			_ = Frame.Navigate(typeof(CloudLibraryPage));
		}
	}

	private void SetBusy(bool busy)
	{
		Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		AllowButton.IsEnabled = !busy;
		DeclineButton.IsEnabled = !busy;
		// Don't leave a stale "couldn't record consent" message showing while
		// a new attempt is in flight.
		if (busy)
		{
			ErrorText.Visibility = Visibility.Collapsed;
		}
	}

	private async void OnReadPrivacyPolicy(object sender, RoutedEventArgs e)
	{
		await Windows.System.Launcher.LaunchUriAsync(AlmeBex.Core.Site.SiteLinks.Privacy);
	}
}
