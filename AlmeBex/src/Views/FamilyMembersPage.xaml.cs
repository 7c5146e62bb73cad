/*
 * Shows the family's members and lets the user edit, remove or restore one, or open the invite and
 * teacher-access pages. Loading and every member change go through a view model taken from the
 * app's service provider. Each row button carries its member in its Tag, and the handlers read it
 * from there. Edit and remove first ask for confirmation in a dialog, and only the primary button
 * goes on to call the view model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.ViewModels;

namespace AlmeBex.Views;

public sealed partial class FamilyMembersPage : Microsoft.UI.Xaml.Controls.Page
{
    private readonly FamilyMembersViewModel _vm;

    /// <summary>
    /// Roles offered in the edit dialog; the combo's selected index maps into this array, so its
    /// order must match RoleLabels.
    /// </summary>
    private static readonly UserRole[] RoleValues =
    [
        UserRole.Editor,
        UserRole.Admin,
    ];

    /// <summary>
    /// Display labels for the combo, index for index with RoleValues.
    /// </summary>
    private static string[] RoleLabels =>
    [
        "محرر",
        "مدير",
    ];

    public FamilyMembersPage()
    {
        InitializeComponent();
        _vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<FamilyMembersViewModel>(App.Services);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Reloads the member list on every navigation to the page.
        await _vm.LoadAsync();
    }

    private async void OnEditMemberClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything other than a Button whose Tag is a FamilyMemberItem.
        if (sender is not Button { Tag: FamilyMemberItem member })
            return;

        // A French culture gets French text, and any other culture gets Arabic.
        var isFr = System.Globalization.CultureInfo.CurrentCulture
            .TwoLetterISOLanguageName is "fr";

        // Build the edit dialog
        var nameBox = new TextBox
        {
            Header = isFr ? "Nom" : "الاسم",
            Text = member.DisplayName,
        };

        var roleCombo = new ComboBox
        {
            Header = isFr ? "Rôle" : "الدور",
            ItemsSource = RoleLabels,
            SelectedIndex = Array.IndexOf(RoleValues, member.Role),
        };

        var panel = new StackPanel
        {
            Spacing = 16,
            Children = { nameBox, roleCombo },
        };

        var dialog = new ContentDialog
        {
            Title = isFr ? "Modifier le membre" : "تعديل العضو",
            Content = panel,
            PrimaryButtonText = isFr ? "Sauvegarder" : "حفظ",
            CloseButtonText = isFr ? "Annuler" : "إلغاء",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Cancelling or dismissing leaves the member unchanged.
        if (result != ContentDialogResult.Primary)
            return;

        // Surrounding spaces are dropped, so "  abc  " is saved as "abc".
        var newName = nameBox.Text.Trim();
        // With no selection (-1), index 0 is used, so the member is saved as Editor.
        var newRole = RoleValues[roleCombo.SelectedIndex >= 0 ? roleCombo.SelectedIndex : 0];

        await _vm.UpdateProfileAsync(member.Member.Id, newName, newRole);
    }

    private void OnInviteClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(FamilyInvitePage));
    }

    private void OnTeacherAccessClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(ReaderAccessPage));
    }

    private async void OnRemoveMemberClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FamilyMemberItem member })
            return;

        var dialog = new ContentDialog
        {
            Title = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName is "fr"
                ? $"Supprimer {member.DisplayName} du foyer"
                : $"حذف {member.DisplayName} من العائلة",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName is "fr"
                            ? "Son compte sera lié à un nouveau foyer."
                            : "سيُوصل حسابه إلى عائلة جديدة.",
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    },
                },
            },
            PrimaryButtonText = Strings.TransferAndRemove,
            CloseButtonText = Strings.CancelButton,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return;

        await _vm.RemoveMemberAsync(member.Member.Id);
    }

    private async void OnRestoreMemberClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: FamilyMemberItem member })
            return;

        // Restoring runs at once, with no confirmation dialog.
        await _vm.RestoreMemberAsync(member.Member.Id);
    }
}
