/*
 * Integration tests for joining a family, reader profiles and password reset, run against the
 * local cloud database and the edge-function server. They belong to the EdgeServer collection, so
 * that server is started once and shared between them. Each test signs up new accounts through
 * TestAccounts. It then drives the repositories directly or through the view models the pages use,
 * acting as a parent and as a joining reader.
 */
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Supabase.Gotrue.Exceptions;
using System.Text.RegularExpressions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Needs the local cloud database that .ci/db starts.</summary>
[Collection(nameof(EdgeServer))]
public class FamilyTests
{
    [Fact]
    public async Task AReaderCodeStoredByTheInviteFunctionIsJoinedByASecondAccount()
    {
        var (parentClient, parent, connectivity, _) = await TestAccounts.SignUpAsync("The Readers");
        var options = new CloudBackendOptions();
        // The invite call goes to this run's edge server, whose URL is only known once it listens.
        options.Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        // The family page's "New reader code".
        var functions = new EdgeFunctionClient(parentClient, options, NullLogger<EdgeFunctionClient>.Instance);
        var invite = await functions.InviteDependantAsync(new InviteDependantRequest(UserRole.Student));
        Assert.True(invite.Ok);

        var (_, reader, _, _) = await TestAccounts.SignUpAsync(null);
        // The joining account is a second user that signed up separately, and Code carries the
        // invite code the parent's call returned.
        var join = new JoinFamilyViewModel(reader, NullLogger<JoinFamilyViewModel>.Instance) { Code = invite.InviteCode!, DisplayName = "Mia" };
        await join.JoinCommand.ExecuteAsync(null);

        Assert.Null(join.ErrorMessage);
        // After joining, both accounts must have the same Uid.
        Assert.Equal(parent.Uid, reader.Uid);

        // A second code waits on the family page; a revoke that fails there (the parent's session has ended) keeps it listed.
        await functions.InviteDependantAsync(new InviteDependantRequest(UserRole.Student));
        TestAccounts.ActAsUiThread();
        // The gate and the repository are built over the parent's client, so the outstanding list
        // is the parent's view.
        using var gate = new RealtimeConnectionGate(parentClient, connectivity, NullLogger<RealtimeConnectionGate>.Instance);
        var family = new FamilyInviteViewModel(parent, new SupabaseFamilyInviteRepository(parentClient, parent, gate,
            NullLogger<SupabaseFamilyInviteRepository>.Instance), functions, NullLogger<FamilyInviteViewModel>.Instance);
        await family.LoadOutstandingCommand.ExecuteAsync(null);
        // Only the second code is outstanding, because the join above used the first.
        var waiting = Assert.Single(family.Outstanding);
        await parent.SignOutAsync();
        // Once the parent is signed out the revoke cannot succeed; it does not throw, and the
        // entry stays in Outstanding.
        await family.RevokeAsync(waiting);
        Assert.Equal([waiting], family.Outstanding);
        // An e-mail invite that the invite function refuses there says so.
        family.InviteEmail = "gran@example.com";
        // The command does not throw, and the refusal is reported only through
        // InviteResultMessage.
        await family.SendEmailInviteCommand.ExecuteAsync(null);
        Assert.StartsWith("Sorry", family.InviteResultMessage);
    }

    [Fact]
    public async Task AParentSavesTheReaderProfileOfTheChildItIsOpenedFor()
    {
        var (client, parent, _, _) = await TestAccounts.SignUpAsync("The Readers");
        var (_, child, _, _) = await TestAccounts.SignUpAsync(null);
        await child.JoinFamilyAsync(await parent.GenerateJoinCodeAsync(UserRole.Student), "Mia");
        // The target id is read back through ReaderProfileRequest, as the page gets it, rather
        // than taken straight from the child.
        var target = new ReaderProfileRequest(child.CurrentUserId!.Value).TargetUserId;

        // What the reader profile page saves for its target, signed in as the parent.
        var profiles = new SupabaseReaderProfileRepository(client, NullLogger<SupabaseReaderProfileRepository>.Instance);
        // This is saved while signed in as the parent, and ConsentedBy names the parent.
        await profiles.SaveAsync(new ReaderProfile { UserId = target, Language = "zh", HomeChinese = "some", ConsentedBy = parent.CurrentUserId }, 30);
        await profiles.SetBirthDateAsync(target, new DateOnly(2017, 5, 20));

        Assert.Equal("some", (await profiles.GetAsync(target, "zh"))?.HomeChinese);
        // Only the year and month are kept, so 20 May 2017 reads back as 1 May 2017.
        Assert.Equal(new DateOnly(2017, 5, 1), await profiles.GetBirthDateAsync(target));
        // The profile was saved only for the child, so the parent's own id has none.
        Assert.Null(await profiles.GetAsync(parent.CurrentUserId!.Value, "zh"));
    }

    [Fact]
    public async Task ALoadedProfileFormHoldsOneMarkRowAndRemovingItKeepsOne()
    {
        var (host, form) = await LoadedProfileFormAsync();
        using var _ = host;
        // A newly loaded form already offers one mark row.
        Assert.Single(form.NewMarks);

        // The row's Remove button.
        form.RemoveMarkRowCommand.Execute(form.NewMarks[0]);
        // Removing the only row still leaves one row to fill in.
        Assert.Single(form.NewMarks);
    }

    [Fact]
    public async Task AMarkAndATuitionRowSavedOnTheProfileFormAreThereWhenItOpensAgain()
    {
        var (host, form) = await LoadedProfileFormAsync();
        using var _ = host;

        // The form's first mark row and tuition row, filled in, then Save.
        var (mark, tuition) = (form.NewMarks[0], form.Tuition[0]);
        (mark.SelectedReportMonth, mark.SelectedLanguage, mark.MarkText, mark.MarkMaxText) = (form.MonthOptions[0], form.LanguageOptions[0], "42", "50");
        (tuition.SelectedLanguage, tuition.IndividualHoursText) = (form.LanguageOptions[0], "2");
        form.ConsentChecked = true;
        await form.SaveCommand.ExecuteAsync(null);

        // When the same form is loaded again, the saved mark shows in Marks and the tuition row
        // keeps its hours.
        await form.LoadAsync();
        // The mark's Detail begins with the mark and its maximum, "42 / 50".
        Assert.StartsWith("42 / 50", Assert.Single(form.Marks).Detail);
        Assert.Equal("2", Assert.Single(form.Tuition).IndividualHoursText);
    }

    /// <summary>The reader profile page's form, loaded for a new parent account; the host goes with it.</summary>
    private static async Task<(IHost Host, ReaderProfileViewModel Form)> LoadedProfileFormAsync()
    {
        // This builds the app's full service container, so the form gets the same dependencies it
        // has in the app; the caller disposes the host it returns.
        var host = AppServices.Build();
        await TestAccounts.ConfirmAsync(host.Services.GetRequiredService<IAuthService>(), host.Services.GetRequiredService<Supabase.Client>(), "The Readers");
        var form = host.Services.GetRequiredService<ReaderProfileViewModel>();
        await form.LoadAsync();
        return (host, form);
    }

    [Fact]
    public async Task AResetCodeAndANewPasswordReplaceTheOldPassword()
    {
        var (client, auth, _, email) = await TestAccounts.SignUpAsync(null);
        await auth.SignOutAsync();

        // The sign-in page's "Forgot password?", then its code, new and confirm boxes.
        TestAccounts.ActAsUiThread();
        var signIn = new SignInViewModel(auth, NullLogger<SignInViewModel>.Instance) { Email = email };
        await signIn.ForgotPasswordCommand.ExecuteAsync(null);
        // The reset code is taken from this address's text file in client.Auth.MailFolder, and the
        // regex takes the digits after "code is".
        var mail = await File.ReadAllTextAsync(Path.Combine(client.Auth.MailFolder, email + ".txt"));
        (signIn.ConfirmationCode, signIn.Password, signIn.ConfirmPassword) = (Regex.Match(mail, @"code is (\d+)").Groups[1].Value, "battery staple", "battery staple");
        await signIn.ConfirmResetCommand.ExecuteAsync(null);
        // A null error means the code was accepted and the new password was set.
        Assert.Null(signIn.ErrorMessage);

        await auth.SignOutAsync();
        // Signing in with "correct horse", which this test treats as the old password, must now
        // fail with GotrueException.
        await Assert.ThrowsAsync<GotrueException>(() => auth.SignInWithPasswordAsync(email, "correct horse"));
        // The new password signs in without throwing.
        await auth.SignInWithPasswordAsync(email, "battery staple");
    }

}
