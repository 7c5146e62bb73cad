namespace AlmeBex.Core.Security;

/// <summary>The platform's protected store for tokens and keys.</summary>
public interface ISecretStore
{
    string? Get(string key);

    void Set(string key, string value);

    void Remove(string key);
}
