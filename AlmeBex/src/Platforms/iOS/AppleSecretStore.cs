using Foundation;
using Microsoft.Extensions.Logging;
using Security;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.Security;

namespace AlmeBex.Platforms.iOS;

public sealed partial class AppleSecretStore : ISecretStore
{
    private const string Service = "com.velbelor.almebex";
    private const SecAccessible CurrentProtection = SecAccessible.AfterFirstUnlockThisDeviceOnly;
    private const SecAccessible OlderProtection = SecAccessible.AfterFirstUnlock;
    private const KeychainHost RunningOn =
#if MACCATALYST
        KeychainHost.MacCatalyst;
#else
        KeychainHost.Iphone;
#endif
    private const int ErrSecSuccess = 0;
    private const int ErrSecDuplicateItem = -25299;
    private const int ErrSecItemNotFound = -25300;
    private const string WhyMacCatalystNeedsAProfile = "Mac Catalyst always uses the data protection keychain, which refuses a Developer-ID-signed app that has no application-identifier and embeds no provisioning profile (-34018). Since v1.240.15 the app ships both. Seeing this message means the build lost one of them — check that the .app contains Contents/embedded.provisionprofile and that the SEALED signature carries keychain-access-groups. See the doc comment on this constant.";

    private readonly ILogger<AppleSecretStore>? _logger;

    public AppleSecretStore(ILogger<AppleSecretStore>? logger = null) => _logger = logger;

    public void UpgradeItemProtection()
    {
        // Delete-then-add re-applies the current accessibility value.
        try
        {
            var existing = Get(AppConfig.SecretKeys.SupabaseAccessToken);
            if (existing is null) return;
            Remove(AppConfig.SecretKeys.SupabaseAccessToken);
            Set(AppConfig.SecretKeys.SupabaseAccessToken, existing);
        }
        catch { /* best-effort; never block app start */ }
    }

    public void Set(string key, string value)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
        var protection = AppConfig.IsTestMode ? SecAccessible.AfterFirstUnlock : CurrentProtection;

        var baseQuery = new SecRecord(SecKind.GenericPassword)
        {
            Service = Service,
            Account = key,
        };

        SecKeyChain.Remove(baseQuery);

        var target = new SecRecord(SecKind.GenericPassword)
        {
            Service = Service,
            Account = key,
            ValueData = NSData.FromArray(data),
            Accessible = protection,
        };
        var status = SecKeyChain.Add(target);

        if (status == SecStatusCode.DuplicateItem)
        {
            SecKeyChain.Remove(baseQuery);
            status = SecKeyChain.Add(target);
        }

        if (status != SecStatusCode.Success) LogFailure("add", key, status, (int)status);
    }

    public void Remove(string key)
    {
        var status = SecKeyChain.Remove(new SecRecord(SecKind.GenericPassword)
        {
            Service = Service,
            Account = key
        });
        // ErrSecItemNotFound is not an error here; every other failure is.
        if (status != SecStatusCode.Success && status != SecStatusCode.ItemNotFound) LogFailure("remove", key, status, (int)status);
    }

    public void VerifyAndLog()
    {
        const string probeKey = "almebex.diagnostic";
        var probe = new SecRecord(SecKind.GenericPassword)
        {
            Service = Service,
            Account = probeKey
        };
        SecKeyChain.Remove(probe);

        var added = SecKeyChain.Add(new SecRecord(SecKind.GenericPassword)
        {
            Service = Service,
            Account = probeKey,
            Generic = NSData.FromString(Guid.NewGuid().ToString("N")),
            Accessible = CurrentProtection,
        });
        if (added != SecStatusCode.Success)
        {
            LogSelfTestFailure("add", (int)added, added);
            return;
        }

        SecKeyChain.QueryAsRecord(probe, out var read);
        if (read != SecStatusCode.Success)
        {
            LogSelfTestFailure("read", (int)read, read);
            return;
        }

        var removed = SecKeyChain.Remove(probe);
        if (removed != SecStatusCode.Success)
            LogSelfTestFailure("delete", (int)removed, removed);
    }

    void LogFailure(string operation, string key, SecStatusCode status, int code)
    {
        var suggestion = "";
        if (status is SecStatusCode.MissingEntitlement or SecStatusCode.NotAvailable &&
            RunningOn == KeychainHost.MacCatalyst)
        {
            suggestion = WhyMacCatalystNeedsAProfile;
        }

        _logger?.LogError(
            "Could not save {Key} to the Keychain ({Operation}): OSStatus {Status} ({Code}). {Suggestion}",
            key, operation, status, code, suggestion);
    }

    private void LogSelfTestFailure(string stage, int failCode, SecStatusCode failStatus)
    {
        _logger?.LogError("Keychain self-test failed at {Stage}: OSStatus {Status} ({Code})",
            stage, failStatus, failCode);
    }
}
