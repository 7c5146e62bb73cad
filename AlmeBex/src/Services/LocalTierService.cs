/*
 * Holds the current Tier in memory, read once at construction through VaultFileTierReader from a
 * vault file in the config directory. When SetTier receives a different tier, it writes that tier
 * back and raises TierChanged.
 */
using System.Text.Json;
using AlmeBex.Core.Tiering;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Services;

/// <summary>
/// Thin UI/platform wrapper over <see cref="VaultFileTierReader"/> — see that
/// type's summary for the core rationale.
/// </summary>
public class LocalTierService : ITierService
{
    private readonly string _filePath;
    private Tier _currentTier;
    private EventHandler<Tier>? tierChanged;

    public LocalTierService()
    {
        var configDir = Core.LocalPaths.Config;
        // The config directory is created up front, before the reader touches the file.
        Directory.CreateDirectory(configDir);
        _filePath = Path.Combine(configDir, "velbelor.vault");
        _currentTier = new VaultFileTierReader(_filePath).Read();
    }

    public Tier CurrentTier => _currentTier;

    public event EventHandler<Tier>? TierChanged
    {
        add => tierChanged += value;
        remove => tierChanged -= value;
    }

    public void SetTier(Tier tier)
    {
        if (tier == _currentTier) return;
        // The field changes and the event fires even if the save fails, so this process and its
        // listeners see the new tier while the file may not.
        _currentTier = tier;
        SaveTier(tier);
        tierChanged?.Invoke(this, tier);
    }

    private void SaveTier(Tier tier)
    {
        try
        {
            new VaultFileTierReader(_filePath).Write(tier);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[TierService] SaveTier failed: {ex.Message}");
        }
    }
}
