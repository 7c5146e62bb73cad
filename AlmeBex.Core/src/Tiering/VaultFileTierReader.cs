using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.Tiering;

/// <summary>
/// The tier the app last ran at, kept in one file so the next start opens at the same tier
/// before the licence is checked again. A missing or unreadable file reads as <see cref="Tier.Free"/>.
/// </summary>
public sealed class VaultFileTierReader(string path)
{
    public Tier Read()
    {
        try
        {
            return File.Exists(path) && Enum.TryParse<Tier>(File.ReadAllText(path).Trim(), out var tier) && Enum.IsDefined(tier)
                ? tier
                : Tier.Free;
        }
        catch (IOException)
        {
            return Tier.Free;
        }
    }

    public void Write(Tier tier) => File.WriteAllText(path, tier.ToString());
}
