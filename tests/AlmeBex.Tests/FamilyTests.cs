using System.Text.RegularExpressions;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Configuration;
using AlmeBex.Core.CloudBackend.Connectivity;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Security;
using AlmeBex.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AlmeBex.Tests;

/// <summary>Needs the local cloud database that .ci/db starts.</summary>
public class FamilyTests
{
    private const string Database = "Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex";

    private sealed class Secrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = [];
        public string? Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    /// <summary>An account signs up and confirms the mailed code; it has no family yet.</summary>
    private static async Task<(Supabase.Client Client, SupabaseAuthService Auth)> SignUpAsync()
    {
        var client = new Supabase.Client(Database, options: new Supabase.SupabaseOptions
        {
            MailFolder = Directory.CreateTempSubdirectory("almebex-mail-").FullName,
            StorageRoot = Directory.CreateTempSubdirectory("almebex-storage-").FullName,
        });
        var auth = new SupabaseAuthService(client, new SupabaseSessionPersistence(new Secrets()),
            new DefaultConnectivity(NullLogger<DefaultConnectivity>.Instance), NullLogger<SupabaseAuthService>.Instance);
        var email = $"reader-{Guid.NewGuid():N}@example.test";
        await auth.SignUpWithPasswordAsync(email, "correct horse");
        var mail = await File.ReadAllTextAsync(Path.Combine(client.Auth.MailFolder, email + ".txt"));
        await auth.VerifySignUpCodeAsync(email, Regex.Match(mail, @"code is (\d+)").Groups[1].Value);
        return (client, auth);
    }

    [Fact]
    public async Task AReaderCodeStoredByTheInviteFunctionIsJoinedByASecondAccount()
    {
        var (parentClient, parent) = await SignUpAsync();
        await parent.CreateFamilyAsync("The Readers", "Parent", seatsAllocated: 6);
        var options = new CloudBackendOptions();
        options.Supabase.FunctionsUrl = await EdgeServer.UrlAsync();
        // The family page's "New reader code".
        var invite = await new EdgeFunctionClient(parentClient, options, NullLogger<EdgeFunctionClient>.Instance)
            .InviteDependantAsync(new InviteDependantRequest(UserRole.Student));
        Assert.True(invite.Ok);

        var (_, reader) = await SignUpAsync();
        var join = new JoinFamilyViewModel(reader, NullLogger<JoinFamilyViewModel>.Instance) { Code = invite.InviteCode!, DisplayName = "Mia" };
        await join.JoinCommand.ExecuteAsync(null);

        Assert.Null(join.ErrorMessage);
        Assert.Equal(parent.Uid, reader.Uid);
    }

    [Fact]
    public async Task AParentSavesTheReaderProfileOfTheChildItIsOpenedFor()
    {
        var (client, parent) = await SignUpAsync();
        await parent.CreateFamilyAsync("The Readers", "Parent", seatsAllocated: 6);
        var (_, child) = await SignUpAsync();
        await child.JoinFamilyAsync(await parent.GenerateJoinCodeAsync(UserRole.Student), "Mia");
        var target = new ReaderProfileRequest(child.CurrentUserId!.Value).TargetUserId;

        // What the reader profile page saves for its target, signed in as the parent.
        var profiles = new SupabaseReaderProfileRepository(client, NullLogger<SupabaseReaderProfileRepository>.Instance);
        await profiles.SaveAsync(new ReaderProfile { UserId = target, Language = "zh", HomeChinese = "some", ConsentedBy = parent.CurrentUserId }, 30);
        await profiles.SetBirthDateAsync(target, new DateOnly(2017, 5, 20));

        Assert.Equal("some", (await profiles.GetAsync(target, "zh"))?.HomeChinese);
        Assert.Equal(new DateOnly(2017, 5, 1), await profiles.GetBirthDateAsync(target));
        Assert.Null(await profiles.GetAsync(parent.CurrentUserId!.Value, "zh"));
    }

}
