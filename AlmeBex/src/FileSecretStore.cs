// A plain stand-in for the platform's protected store (the Keychain on Apple devices): the desktop keeps
// the secrets as an unencrypted JSON file in the app's data folder, readable by this user only.
using System.Text.Json;
using AlmeBex.Core.Security;

namespace AlmeBex;

public sealed class FileSecretStore(string path) : ISecretStore
{
    private readonly object _gate = new();

    public string? Get(string key)
    {
        lock (_gate) return Read().GetValueOrDefault(key);
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            var all = Read();
            all[key] = value;
            Write(all);
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            var all = Read();
            if (all.Remove(key)) Write(all);
        }
    }

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    private void Write(Dictionary<string, string> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(all));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
